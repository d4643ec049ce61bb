// Stand-in for the serial port selection: a COM port with a controller on it. Its getCommObject
// gives the program's CSerialPort over the controller stand-in it was made with, where the real
// ComObjectSelector opens the selected COM port.
using DataProtocol;
using DataProtocol.Communication;
using UpdaterFacade;

namespace Stubs.Controllers
{
    public class ControllerComObjectSelector : ACComObjectSelector
    {
        private readonly ControllerPort controller;

        public ControllerComObjectSelector(ControllerPort controller)
        {
            this.controller = controller;
        }

        public override ICommunication getCommObject(CLogger logger)
        {
            return new CSerialPort("COM1", logger, controller);
        }
    }
}
