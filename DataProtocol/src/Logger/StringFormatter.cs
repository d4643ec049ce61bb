/*
 * Fills composite format placeholders such as {0} from string arguments through
 * StringBuilder.AppendFormat and returns the resulting text.
 */
using System.Text;

namespace DataProtocol.Logger
{    
    public static class StringFormatter
    {
        public static string GetFormattedString(string format, params string[] args)
        {
            StringBuilder result = new StringBuilder();
            result.AppendFormat(format, args);
            return result.ToString();
        }
    }
}
