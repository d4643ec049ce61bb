/*
 * Holds the ComSelector that picks a COM port and lets subclasses build a communication object for
 * that port. Either setComSelector overload installs the selector and starts its background scan
 * unless isAutoSort is false. StopComSelector stops the scan, waits for it to end, then drops the
 * selector.
 */
using System.Management;
using DataProtocol;
using DataProtocol.Communication;
using UpdaterFacade.Helper;

namespace UpdaterFacade
{
/// <summary>
/// Base class for factory ComObjectSelector
/// </summary>
public abstract class ACComObjectSelector : ObservableObject
{
    protected ComSelector _comSelector;

    // Methods
    /// <summary>
    /// Creates a new ACommunicationObject for the selected
    /// ComPort.
    /// </summary>
    public abstract ICommunication getCommObject(CLogger logger);
    public ICommunication getCommObject(Logger logger)
    {
        return getCommObject(logger.GetLogger());
    }

    public void setComSelector(Logger logger, string comPort, bool isAutoSelect, bool isAutoSort = true)
    {
        _comSelector = new ComSelector(comPort, new ComPortChecker(logger), isAutoSelect);
        _comSelector.ComPort = comPort;
        if (isAutoSort)
        {
            _comSelector.start();
        }
    }

    public void setComSelector(ComSelector comSelector, bool isAutoSort = true)
    {
        _comSelector = comSelector;
        if (isAutoSort)
        {
            _comSelector.start();
        }
    }

    public ComSelector getComSelector()
    {
        return _comSelector;
    }

    internal void StopComSelector()
    {
        _comSelector.stop();
        // stop() already waits for the scan thread to die and then clears the running flag, so
        // this loop normally finishes at once.
        while (_comSelector.isRunning())
        {
            System.Threading.Thread.Sleep(50);
        }
        // From here getComSelector returns null, so a getCommObject override that reads it needs
        // setComSelector to be called again first.
        _comSelector = null;
    }
}
}
