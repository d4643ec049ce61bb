/*
 * Declares a set of formatter choices and a plain holder class pairing one choice with two flags
 * and a string-keyed MapInfo dictionary, all set by the constructor and kept as public, writable
 * fields.
 */
using System.Collections.Generic;
using UpdaterFacade.Database;

namespace UpdaterFacade
{
    public enum EEepromIdFormatter
    {
        None,
        ASNumberIdentifier,
        PNumberIdentifier,
        ConstantTableNumberIdentifier,
        END_OF_LIST
    }
}

namespace UpdaterFacade.Database
{
    public class EepromInfoVariables
    {
        public UpdaterFacade.EEepromIdFormatter formatter;
        public bool no_skip;
        public bool hi_independent;
        public Dictionary<string, MapInfo> mapInfo;

        public EepromInfoVariables( UpdaterFacade.EEepromIdFormatter _formatter, bool _no_skip, bool _hi_independent, Dictionary<string, MapInfo> _mapInfo )
        {
            formatter = _formatter;
            no_skip = _no_skip;
            hi_independent = _hi_independent;
            // The caller's dictionary is stored by reference rather than copied, so later changes
            // either side see each other, and a null argument stays null.
            mapInfo = _mapInfo;
        }
    }
}
