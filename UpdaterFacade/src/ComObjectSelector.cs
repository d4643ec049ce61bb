using System.Management;
using DataProtocol;
using DataProtocol.Communication;
using UpdaterFacade;

namespace UpdaterFacade
{
/// <summary>
/// This class creates Com
/// Objects based on the
/// selected ComPort
/// </summary>
public class ComObjectSelector : ACComObjectSelector
{
    public ComObjectSelector()
    {
    }

    public override ICommunication getCommObject(DataProtocol.CLogger logger)
    {
        // Passes the short name such as "COM3"; it is null when no port is selected.
        return new CSerialPort(getComSelector().GetShortSelectedComPort(), logger);
    }

}
}
