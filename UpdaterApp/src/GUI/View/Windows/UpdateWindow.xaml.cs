/*
 * Code-behind for the update window: at construction it shows the application version, built from
 * a localized format filled with the bit variant plus the executing assembly's file version, and
 * the version reported by the global database reader. It also filters the steps list.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using UpdaterFacade.Helper;
using DataProtocol.Resource;

namespace UpdaterApp.GUI.View.Windows
{
    /// <summary>
    /// Interaction logic for UpdateWindow.xaml
    /// </summary>
    public partial class UpdateWindow
    {
        public UpdateWindow()
        {
            InitializeComponent();
            TranslateGUI();
        }
        private void TranslateGUI()
        {
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            ApplicationInfo appInfo = new ApplicationInfo();
            GUI_VersionString.Content = string.Format(Strings.GUI_ApplicationVersion, appInfo.GetBitVariant()) + fvi.FileVersion;//Adds VersionNumber
            GUI_DatabaseVersion.Text = UpdaterFacade.GlobalObjects.dbReader.GetVersion();//Adds DatabaseVersion
        }

        /// <summary>
        /// Hides steps whose section title or title is null, empty or whitespace; both must hold
        /// text, e.g. a step with SectionTitle "Init" and Title " " is rejected.
        /// </summary>
        private void StepsListViewSource_Filter(object sender, FilterEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace((e.Item as UpdaterFacade.Model.UpdateStep).SectionTitle)
              && !string.IsNullOrWhiteSpace((e.Item as UpdaterFacade.Model.UpdateStep).Title))
            {
                e.Accepted = true;
            }
            else
            {
                e.Accepted = false;
            }
        }

        private void GUI_CompleteButton_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
