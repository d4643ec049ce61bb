namespace UpdaterApp.GUI.View.Pages
{
    /// <summary>
    /// View of MenuPageViewModel; everything it shows is bound to the view model.
    /// </summary>
    public partial class MenuPageView
    {
        public MenuPageView()
        {
            InitializeComponent();
        }
    }
}
