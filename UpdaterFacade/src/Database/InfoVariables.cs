/*
 * Bundles the eeprom info settings: an ID formatter, two flags and a name-to-MapInfo dictionary,
 * all set once by the constructor.
 */
using System;
using System.Collections.Generic;
using UpdaterFacade;

namespace UpdaterFacade.Database
{
    /// <summary>
    /// This class handles the valiables needed for eeprom info
    /// </summary>
    public class InfoVariables
    {
        public ConstantIdFormatter formatter;
        public bool no_skip;
        public bool hi_independent;
        /// <summary>
        /// The constructor stores the caller's dictionary reference, so later changes through
        /// either reference are visible to both.
        /// </summary>
        public Dictionary<String, MapInfo> mapInfo;

        public InfoVariables(ConstantIdFormatter _formatter, bool _no_skip, bool _hi_independent, Dictionary<String, MapInfo> _mapInfo)
        {
            this.formatter       = _formatter;
            this.no_skip         = _no_skip;
            this.hi_independent  = _hi_independent;
            this.mapInfo         = _mapInfo;
        }

    }
}
