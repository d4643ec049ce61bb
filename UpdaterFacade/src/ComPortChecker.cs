/*
 * Lists the COM ports Windows reports by querying WMI for plug-and-play devices whose caption
 * contains "(COM". It returns those captions ordered by port number. The order uses the number
 * after "COM" in each caption, so "(COM10)" follows "(COM9)" rather than sorting between COM1 and
 * COM2 as text would.
 */
using DataProtocol;
using System;
using System.Collections.Generic;
using System.Management;
using System.Text.RegularExpressions;

namespace UpdaterFacade
{
public class ComPortChecker : IComPortChecker
{
    /// <summary>
    /// Replaced with a new list on every call, so a list returned earlier is not changed by a later
    /// scan.
    /// </summary>
    List<string> tmpList;

    private Logger logger { get; set; }

    public ComPortChecker(Logger logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// This function can be used to find all available com ports.
    /// It queries WMI for all devices whose caption names
    /// a com port.
    /// </summary>
    /// <returns>A list that stores all available com port names.</returns>
    public List<string> UpdateComportList()
    {
               
        tmpList = new List<string>();
        try
        {
            ManagementScope scope = new ManagementScope(@"\\.\ROOT\CIMV2");
            ObjectQuery query = new ObjectQuery("SELECT Caption FROM Win32_PnPEntity WHERE Caption like '%(COM%'");
            // Searcher, results and each result hold WMI handles, released here on every scan.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
            using (ManagementObjectCollection results = searcher.Get())
            foreach (ManagementObject queryObj in results)
            {
                try
                {
                    tmpList.Add(queryObj["Caption"].ToString());
                }
                catch (ManagementException e)
                {
                    Console.WriteLine(e);
                }
                finally
                {
                    queryObj.Dispose();
                }
            }

            try
            {
                // List.Sort wraps an exception thrown by the comparer in
                // InvalidOperationException. In the cases handled below that log and carry on, the
                // possibly partly sorted list is still returned.
                tmpList.Sort(compareComports);
            }
            catch (System.Threading.ThreadAbortException e)
            {
                System.Console.WriteLine("ThreadAbortException: " + e.Message);
                logger.Log(this, "ThreadAbortException: " + e.Message, E_DEBUG_LEVEL.DEBUG);
            }
            catch (InvalidOperationException e)
            {
                System.Console.WriteLine("InvalidOperationException: " + e.Message);
                logger.Log(this, "InvalidOperationException: " + e.Message, E_DEBUG_LEVEL.DEBUG);
            }
            catch (System.Runtime.InteropServices.SEHException e)
            {
                System.Console.WriteLine("SEHException: " + e.Message);
                logger.Log(this, "SEHException: " + e.Message, E_DEBUG_LEVEL.DEBUG);
            }
            catch (Exception e)
            {
                this.logger.Log(this, "Exception while comparing ports.", E_DEBUG_LEVEL.DEBUG);
                this.logger.Log(this, "tmplist is " + String.Join("///", tmpList), E_DEBUG_LEVEL.DEBUG);

                throw e;
            }


            return tmpList;

            
        }//try
        catch (ManagementException e)
        {
            Console.WriteLine(e);
            // A WMI failure yields null rather than an empty list. ComSelector then stores a null
            // port list and clears its selected port.
            return null;
        }//catch
    }//updatecomportlist

    private static int compareComports(string x, string y)
    {
        int xComNr = getComPortNr(x);
        int yComNr = getComPortNr(y);
        return xComNr.CompareTo(yComNr);
    }

    private static int getComPortNr(string comPortDescription)
    {
        // A caption with no "COM" followed by digits keeps 0 and sorts first. A digit run too
        // large for int makes TryParse fail, which also gives 0 and prints a message.
        int comNr = 0;
        // Only the first match counts, so "USB Serial Port (COM12)" yields 12.
        Regex regex = new Regex(@"COM([0-9]+)");
        Match match = regex.Match(comPortDescription);
        if (match.Success && !Int32.TryParse(match.Groups[1].Value, out comNr))
        {
            Console.WriteLine(comPortDescription + " is not a valid COMport");
        }
        return comNr;
    }

}//class
}
