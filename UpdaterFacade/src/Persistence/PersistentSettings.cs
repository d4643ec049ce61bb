/*
 * Holds the user settings that RegistryPersistence saves and loads; by default the language and
 * port are empty, the terms are not accepted and automatic COM-port selection is on.
 */
namespace UpdaterFacade.Persistence {
  public class PersistentSettings {

    public PersistentSettings() {
      Language = "";
      TermsOfUseAccepted = false;
      AutoCOMportSelection = true;
      PreferedCOMport = "";
    } // ctor

    public string Language {
      get;
      set;
    } // Property

    public bool TermsOfUseAccepted {
      get;
      set;
    } // Property

    public bool AutoCOMportSelection {
      get;
      set;
    } // Property

    public string PreferedCOMport {
      get;
      set;
    } // Property

  } // class

} // namespace
