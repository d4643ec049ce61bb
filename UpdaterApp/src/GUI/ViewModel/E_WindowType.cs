namespace UpdaterApp.GUI.ViewModel
{
    /// <summary>
    /// Enum to hold different window types
    /// </summary>
    public enum E_WindowType
    {
        MainWindow,
        UpdateWindow
    }
}
