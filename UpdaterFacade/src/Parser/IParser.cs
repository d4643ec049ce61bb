using DataProtocol;

namespace UpdaterFacade.Parser
{
    /// <summary>
    /// Base class for all Parsers
    /// </summary>
    public interface IParser
    {
        /// <summary>
        /// Parsed output comes back through parsedData; the result code tells whether it can be
        /// used.
        /// </summary>
        E_RESULT Parse(string _input, out CParsedData parsedData);

    }
}
