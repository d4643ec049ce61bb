namespace UpdaterApp.GUI.View.Pages
{
    /// <summary>
    /// View of ProceduresViewModel; everything it shows is bound to the view model.
    /// </summary>
    public partial class ProceduresView
    {
        public ProceduresView()
        {
            InitializeComponent();
        }
    }
}
