/*
 * Static developer-tool and demo-mode flags, both false until set, and two EXTRA_NAV integer
 * constants.
 */
namespace NorviVan.Data
{
    public static class DevTools
    {
        public static bool DevToolsEnabled;
        public static bool DemoMode;
    }

    public static class Const
    {
        public const int EXTRA_NAV_JOURNAL = 1;
        public const int EXTRA_NAV_SETTINGS = RewiredConsts.Action.InspectUI;
    }
}
