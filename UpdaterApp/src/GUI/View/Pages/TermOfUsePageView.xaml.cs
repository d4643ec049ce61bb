namespace UpdaterApp.GUI.View.Pages
{
    /// <summary>
    /// View of TermOfUsePageViewModel; everything it shows is bound to the view model.
    /// </summary>
    public partial class TermOfUsePageView
    {
        public TermOfUsePageView()
        {
            InitializeComponent();
        }
    }
}
