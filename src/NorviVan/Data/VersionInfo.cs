namespace NorviVan.Data
{
    public static class VersionInfo
    {
        // Build description shown after the application version in the main menu
        public const string Info = "";
    }
}
