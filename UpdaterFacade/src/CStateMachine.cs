using System.Globalization;
using Microsoft.Win32;
using UpdaterFacade.Model;
using UpdaterFacade.Persistence;
using UpdaterFacade.Updater;
using Strings = DataProtocol.Resource.Strings;

namespace UpdaterFacade
{
    /// <summary>
    /// State of the program shared by the view models: the logger, the chosen procedure and its
    /// updaters, the modes, and the settings kept in the current user's registry under
    /// RegistryPersistence.KEY. Each setting's setter saves them all.
    /// </summary>
    public class CStateMachine
    {
        private readonly RegistryPersistence persistence;
        private readonly PersistentSettings settings;

        public CStateMachine(Logger logger)
        {
            Logger = logger;
            persistence = new RegistryPersistence(Registry.CurrentUser.CreateSubKey(RegistryPersistence.KEY));
            settings = persistence.LoadSettings();
        }

        public Logger Logger { get; private set; }
        public UpdaterHolder UpdaterHolder { get; set; }
        public UpdateProcedure SelectedProcedure { get; set; }
        public bool EngineeringMode { get; set; }
        public bool CustomMode { get; set; }

        /// <summary>
        /// The saved culture name, "" while no language has been chosen.
        /// </summary>
        public string PersistentLanguage
        {
            get { return settings.Language; }
        }

        public bool PersistentTermsOfUseAccepted
        {
            get { return settings.TermsOfUseAccepted; }
            set { settings.TermsOfUseAccepted = value; persistence.SaveSettings(settings); }
        }

        public bool PersistentCOMAutoSelect
        {
            get { return settings.AutoCOMportSelection; }
            set { settings.AutoCOMportSelection = value; persistence.SaveSettings(settings); }
        }

        public string PreferedCOMport
        {
            get { return settings.PreferedCOMport; }
            set { settings.PreferedCOMport = value; persistence.SaveSettings(settings); }
        }

        /// <summary>
        /// Sets the culture of the texts and the log, and saves it as the language; null goes back
        /// to the default texts and no chosen language.
        /// </summary>
        public void SetCulture(CultureInfo culture)
        {
            Strings.Culture = culture;
            Logger.GetLogger().Culture = culture;
            settings.Language = culture == null ? "" : culture.Name;
            persistence.SaveSettings(settings);
        }
    }
}
