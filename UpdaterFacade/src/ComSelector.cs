using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UpdaterFacade;
using UpdaterFacade.Helper;

namespace UpdaterFacade
{
/// <summary>
/// Selects the correct COM port.
/// </summary>
public class ComSelector : ObservableObject
{
    private List<string> comports;
    private string comport;
    private string preferedCom;
    private bool isAutoSelect;
    private Thread bgThread;
    private bool active;
    private IComPortChecker comPortChecker;


    // Properties //
    /// <summary>
    /// This attribute stores all available com
    /// ports as a list.
    /// </summary>
    public List<string> ComPortList
    {
        get { return this.comports; }
        set
        {
            this.comports = value;
            OnPropertyChanged("ComPortList");
        }
    }

    /// <summary>
    /// This attribute refers to the currently selected
    /// ComPort.
    /// </summary>
    public string ComPort
    {
        get { return this.comport; }
        set
        {
            this.comport = value;
            OnPropertyChanged("ComPort");
        }
    }

    /// <summary>
    /// This attribute defines the ComPort that is selected
    /// when automatic selection is off.
    /// </summary>
    public string PreferedComPort
    {
        get { return this.preferedCom; }
        set
        {
            this.preferedCom = value;
            OnPropertyChanged("PreferedComPort");
        }
    }

    /// <summary>
    /// This attribute stores whether the com port should
    /// change automatically.
    /// </summary>
    public bool IsAutoSelect
    {
        get { return this.isAutoSelect; }
        set
        {
            this.isAutoSelect = value;
            OnPropertyChanged("IsAutoSelect");
        }
    }

    public object LockComObject = new object();


    /// <summary>
    /// Initializes a new instance of the <see cref="ComSelector"/>
    /// class.
    /// </summary>
    public ComSelector(string preferedCom, IComPortChecker checker, bool isAutoSelect)
    {
        this.PreferedComPort = preferedCom;
        this.comPortChecker = checker;
        this.IsAutoSelect = isAutoSelect;
    }

    // Methods

    public string GetShortSelectedComPort()
    {
        if (string.IsNullOrEmpty((ComPort)))
            return null;
        // Takes the text from the last "(COM" and strips the brackets, e.g. "USB Serial Port
        // (COM5)" gives "COM5". A name without "(COM" makes LastIndexOf return -1 and Substring
        // throw.
        return ComPort.Substring(this.ComPort.LastIndexOf("(COM")).Replace("(", string.Empty).Replace(")", string.Empty);
    }

    /// <summary>
    /// Checks all com ports to find out if there
    /// is a USB port listed. If that is
    /// the case that port is the selected port.
    /// </summary>
    private string ScanForPorts()
    {
        // Returns the first caption containing "USB" in list order, which is sorted by COM number,
        // so the lowest-numbered USB port wins; null if none.
        string selectedPort = null;
        if ((this.ComPortList != null) && (this.ComPortList.Count() > 0))
        {
            foreach (string port in this.ComPortList)
            {
                if (port.LastIndexOf("USB") >= 0)
                {
                    selectedPort = port;
                    break;
                }
            }
        }
        else
        {
            selectedPort = null;
        }

        return selectedPort;
    }


    private void run()
    {
        // IsAlive is always true for the current thread, so the loop runs until the thread is
        // aborted.
        while (Thread.CurrentThread.IsAlive)
        {
            SelectionLogic();
            Thread.Sleep(200);
        }
    }

    private void SelectionLogic()
    {
        // Callers lock LockComObject to read ComPortList and ComPort as a consistent pair while a
        // scan updates them.
        lock (LockComObject)
        {
            string port = null;
            List<string> newComPorts = null;
            newComPorts = this.comPortChecker.UpdateComportList();
            // Copies the list so the checker's own list instance is not shared with binders.
            this.ComPortList = newComPorts == null ? null : newComPorts.ToList();
            if (this.IsAutoSelect == false)
            {
                if (this.ComPortList != null)
                    this.ComPort = ComPortList.Contains(this.PreferedComPort) ? this.PreferedComPort : null;
                else
                    this.ComPort = null;
                return;
            }
            else
            {
                //when is usb port selected please let it be
                if ((this.ComPortList != null) && (this.ComPortList.Contains(this.ComPort)) && (this.ComPort.Contains("USB")))
                {
                    return;
                }

                port = this.ScanForPorts();
                // ComPort is only assigned on change, avoiding a PropertyChanged event every 200
                // ms.
                if (port != this.ComPort)
                {
                    this.ComPort = port;
                    return;
                }
            }
        }
        return;
    }

    public void start()
    {
        this.bgThread = new Thread(new ThreadStart(run));
        // Background thread, so it does not keep the process alive at exit.
        this.bgThread.IsBackground = true;
        this.bgThread.Start();
        this.active = true;
    }

    public void stop()
    {
        if (isRunning())
        {
            // Thread.Abort is the only stop signal the loop has; stop waits until the thread has
            // ended.
            this.bgThread.Abort();
            while (bgThread.IsAlive)
            {
                Thread.Sleep(50);
            }
            this.active = false;
        }
    }

    public void reset()
    {
        this.stop();
        // Clears the selection after stopping so no stale port is reported.
        this.ComPort = null;
    }


    public bool isRunning()
    {
        return this.active;
    }
}

}
