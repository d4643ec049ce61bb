/*
 * Writes and reads PersistentSettings as named values under a registry key the caller opens and
 * supplies, using one value per setting named by the constants below.
 */
using Microsoft.Win32;
using System;



namespace UpdaterFacade.Persistence {
  public class RegistryPersistence {

    public const string LANG_ID = "Language";
    public const string TOU_ID = "TermsOfUseAccepted";
    public const string AUTOCOM_ID = "AutoCOMport";
    public const string PREFCOM_ID = "PreferedCOMport";
    /// <summary>
    /// Only a subkey path for callers to open; this class itself only touches the key given to its
    /// constructor.
    /// </summary>
    public static string KEY {
      get {
        return @"Software\Dorritor Europe N.V.";
      } // get
    } // Property constant

    private RegistryKey _key;


    public RegistryPersistence(RegistryKey key) {
      _key = key;
    } // ctor


    public void SaveSettings(PersistentSettings settings) {
      _key.SetValue(LANG_ID, settings.Language);
      // SetValue with a bool stores its string form "True" or "False", which LoadSettings turns
      // back into a bool with Convert.ToBoolean.
      _key.SetValue(TOU_ID, settings.TermsOfUseAccepted);
      _key.SetValue(AUTOCOM_ID, settings.AutoCOMportSelection);
      _key.SetValue(PREFCOM_ID, settings.PreferedCOMport);
    } // method


    public PersistentSettings LoadSettings() {
      PersistentSettings settings = new PersistentSettings();

      object oValue = _key.GetValue(LANG_ID);
      if (oValue != null) {
        settings.Language = (string)oValue;
      } // if
      oValue = _key.GetValue(TOU_ID);
      // A missing or blank value leaves the terms not accepted.
      if (!string.IsNullOrWhiteSpace((string)oValue)) {
        settings.TermsOfUseAccepted = Convert.ToBoolean(oValue);
      } else {
        settings.TermsOfUseAccepted = false;
      } // if
      oValue = _key.GetValue(AUTOCOM_ID);
      // A missing or blank value keeps automatic selection on, matching the constructor default.
      if (!string.IsNullOrWhiteSpace((string)oValue)) {
        settings.AutoCOMportSelection = Convert.ToBoolean(oValue);
      } else {
        settings.AutoCOMportSelection = true;
      } // if
      oValue = _key.GetValue(PREFCOM_ID);
      // A missing value gives an empty preferred port.
      if (oValue != null) {
        settings.PreferedCOMport = (string)oValue;
      } else {
        settings.PreferedCOMport = "";
      } // if

      return settings;
    } // method

  } // class

} // namespace
