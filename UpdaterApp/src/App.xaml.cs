using System;
using System.Configuration;
using System.IO;
using System.Windows;
using DataProtocol.Exceptions;
using UpdaterApp.Factory;
using UpdaterApp.GUI.View;
using UpdaterApp.GUI.ViewModel;
using UpdaterFacade;
using UpdaterFacade.Database;
using DataProtocol.Resource;

namespace UpdaterApp
{
    /// <summary>
    /// The start of the program: reads the arguments, opens the database, builds the state
    /// machine, the device ID scanner and the view models, and shows the shell window.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The database used when no -database argument is given, beside the program.
        /// </summary>
        public const string DefaultDatabaseFile = "updaterDB.accdb";

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // ArgsParser expects the program itself at index 0 and "engineering" at index 1.
            ArgsParser argsParser = new ArgsParser(Environment.GetCommandLineArgs());
            Logger logger = new Logger(new DataProtocol.CLogger());
            CStateMachine stateMachine = new CStateMachine(logger);

            string databasePath = argsParser.database ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DefaultDatabaseFile);
            try
            {
                GlobalObjects.dbReader = new DatabaseReader(databasePath, ConfigurationManager.AppSettings["DatabasePassword"] ?? "");
            }
            catch (Exception ex) when (ex is DUAException || ex is InvalidOperationException)
            {
                MessageBox.Show(ex.Message, Strings.GUI_ApplicationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                logger.GetLogger().close();
                Shutdown();
                return;
            }
            GlobalObjects.comObjectSelector = new ComObjectSelector();

            SoftwareIDDeterminator idScanner = new SoftwareIDDeterminator(GlobalObjects.dbReader);
            ViewModelRepository repository = new ViewModelRepository(stateMachine, idScanner, argsParser);
            ShellWindowViewModel shellViewModel = new ShellWindowViewModel(stateMachine, argsParser, repository);

            ShellWindow window = new ShellWindow { DataContext = shellViewModel };
            window.Closed += (sender, args) =>
            {
                shellViewModel.Dispose();
                idScanner.Stop();
                logger.GetLogger().close();
                Shutdown();
            };
            window.Show();
        }
    }
}
