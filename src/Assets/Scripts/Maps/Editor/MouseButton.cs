namespace NorviVan
{
    // Rewired mouse button indices used by the map editor
    public enum MouseButton
    {
        MainMouse = 0,
        MiddleMouse = 2
    }
}
