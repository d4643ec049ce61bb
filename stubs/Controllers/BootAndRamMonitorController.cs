// Stand-in for a unit whose program goes in through its boot loader and whose EEPROM through the RAM monitor,
// on one line (a software-with-EEPROM procedure): what the host sends with even parity, as
// CProtocolRamMonitorNordavia does, goes to a RamMonitorNordaviaController, the rest to the boot loader's
// stand-in; each one's answers come back on the line.
using System.Collections.Generic;
using System.IO.Ports;

namespace Stubs.Controllers
{
    public class BootAndRamMonitorController : ControllerPort
    {
        public ControllerPort Boot { get; }
        public RamMonitorNordaviaController Monitor { get; } = new RamMonitorNordaviaController();

        public BootAndRamMonitorController(ControllerPort boot)
        {
            Boot = boot;
            Boot.Open();
            Monitor.Open();
        }

        protected override void OnReceived()
        {
            ControllerPort unit = Parity == Parity.Even ? Monitor : Boot;
            unit.Settings = Settings;
            byte[] bytes = Take(Input.Count);
            unit.Write(bytes, 0, bytes.Length);
            var reply = new List<byte>();
            while (unit.BytesToRead > 0)
            {
                reply.Add((byte)unit.ReadByte());
            }
            Answer(reply.ToArray());
        }
    }
}
