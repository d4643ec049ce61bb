/*
 * Sets up the updater's main WPF user control. After the XAML is loaded, the version label shows a
 * localized format string filled with the bit variant, followed by the executable's file version,
 * and the database version comes from a global reader. A view model assigned as DataContext
 * supplies the content. Double-clicks on the version label and the title are passed to that view
 * model's current page.
 */
using UpdaterApp.GUI.ViewModel.Windows;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using UpdaterFacade.Helper;
using DataProtocol.Resource;
using UpdaterApp.Helper;
using System.Windows.Threading;
using UpdaterFacade;

namespace UpdaterApp
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : UserControl
    {
        /// <summary>
        /// Stays null until SetStateMachine is called.
        /// </summary>
        CStateMachine SM = null;

        public MainWindow()
        {
            InitializeComponent();

            // Must run after InitializeComponent, because it writes to named controls that the
            // XAML creates.
            Translate();
        }

        public void Translate()
        {
            FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            ApplicationInfo apInfo = new ApplicationInfo();
            GUI_VersionString.Content = String.Format(Strings.GUI_ApplicationVersion, apInfo.GetBitVariant()) +  myFileVersionInfo.FileVersion;
            // Depends on GlobalObjects.dbReader already being set up when the control is built.
            GUI_DatabaseVersion.Text = GlobalObjects.dbReader.GetVersion();

        }

        public void SetStateMachine(CStateMachine _SM)
        {
            SM = _SM;
        }

        public void SetDataContext(BaseViewModel baseVM)
        {
            DataContext = baseVM;
        }

        public BaseViewModel GetDataContext()
        {
            // Throws an InvalidCastException if DataContext holds anything other than a
            // BaseViewModel, and returns null if it was never set.
            return (BaseViewModel)DataContext;
        }
        public void SetCurrentUpdateProcedure(string sProcedure)
        {
            sProcedure = System.Text.RegularExpressions.Regex.Replace(sProcedure, @"[\r\n]", " ");
        }

        public void SetCurrentTitle(string sTitle)
        {
            GUI_Title.Text = sTitle;
        }

        public void UpdateGUI(UserControl _P)
        {
        }
        private void NoNavFrame_Navigated(object sender, NavigationEventArgs e)
        {
       
        }
        /// <summary>
        /// Uses reflection to read UIElement's non-public EventHandlersStore. It returns early when
        /// the element has no handler store, and otherwise detaches every handler registered for
        /// the given routed event.
        /// </summary>
        private void RemoveRoutedEventHandlers(UIElement element, RoutedEvent routedEvent)
        {
            //Retrieve class handlers
            object value = typeof(UIElement).GetProperty("EventHandlersStore", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(element, null);
            if (value == null)
                return;

            //Retrieve all handlers of particular routed event
            object invocationList = (value.GetType().GetMethod("GetRoutedEventHandlers", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)).Invoke(value, new object[] { routedEvent });

            RoutedEventHandlerInfo[] routedEventHandlers = (RoutedEventHandlerInfo[])invocationList;

            //Remove all event handlers
            foreach (RoutedEventHandlerInfo routedEventHandler in routedEventHandlers)
                element.RemoveHandler(routedEvent, routedEventHandler.Handler);
        }

        /// <summary>
        /// The cast assumes DataContext is a MainWindowViewModel with a non-null
        /// CurrentPageViewModel; otherwise the handler throws.
        /// </summary>
        private void GUI_VersionString_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
           
            ((MainWindowViewModel)this.DataContext).CurrentPageViewModel.OnVersionDoubleClicked();
        }
      
        private void GUI_Title_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ((MainWindowViewModel)this.DataContext).CurrentPageViewModel.OnTitleDoubleClicked();
        }
    }
}
