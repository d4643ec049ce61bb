using System.Collections.Generic;

namespace UpdaterFacade
{
    public interface IComPortChecker
    {
        /// <summary>
        /// Updates the list of available serial ports.
        /// </summary>
        List<string> UpdateComportList();
    }
}
