namespace UpdaterApp.GUI.View.Pages
{
    /// <summary>
    /// View of SettingsPageViewModel; everything it shows is bound to the view model.
    /// </summary>
    public partial class SettingsPageView
    {
        public SettingsPageView()
        {
            InitializeComponent();
        }
    }
}
