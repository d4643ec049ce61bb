// Stand-in for a PGG12B068 unit as CUpdaterEepromPGG12B068 finds it: one line on which the unit answers both
// CProtocolPGG12B068 (frames with '!' after the length byte, handed to a PGG12B068Controller) and the RAM
// monitor's info and EEPROM init commands of CProtocolRamMonitorNordavia (the other frames, handed to a
// RamMonitorNordaviaController), both at the rate the unit listens at. The two share one EEPROM image. After
// an EEPROM init the unit restarts: it answers nothing for RestartMs, then listens at 9600 baud again.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using DataProtocol.Communication;

namespace Stubs.Controllers
{
    public class PGG12B068UnitController : ControllerPort
    {
        private const byte InitEepromCmd = 0x43;
        private DateTime restartEnd = DateTime.MinValue;

        public PGG12B068Controller Pgg { get; } = new PGG12B068Controller();
        public RamMonitorNordaviaController Monitor { get; } = new RamMonitorNordaviaController();

        public int RestartMs { get; set; } = 1000;

        public byte[] Eeprom { get { return Pgg.Eeprom; } }

        public PGG12B068UnitController()
        {
            Monitor.Eeprom = Pgg.Eeprom;
            Monitor.Settings = new CSerialPortSettings(9600, 8, StopBits.One, Parity.Even, Handshake.None);
            Pgg.Open();
            Monitor.Open();
        }

        protected override void OnReceived()
        {
            if (DateTime.Now < restartEnd)
            {
                Input.Clear();
                return;
            }

            if (BaudRate == 1200)
            {
                Forward(Pgg, Take(Input.Count));
                return;
            }

            while (Input.Count > 0 && Input.Count >= Input[0] + 1)
            {
                byte[] frame = Take(Input[0] + 1);
                if (frame.Length > 1 && frame[1] == '!')
                {
                    Forward(Pgg, frame);
                }
                else if (BaudRate == Pgg.LineRate)
                {
                    Forward(Monitor, frame);
                    if (frame.Length > 1 && frame[1] == InitEepromCmd)
                    {
                        // The restart: the break resets the PGG12B068 side to 9600 baud.
                        restartEnd = DateTime.Now.AddMilliseconds(RestartMs);
                        Pgg.BaudRate = 1200;
                        Pgg.Write(new byte[1], 0, 1);
                    }
                }
            }
        }

        private void Forward(ControllerPort unit, byte[] frame)
        {
            if (unit == Pgg)
            {
                Pgg.BaudRate = BaudRate;
            }
            unit.Write(frame, 0, frame.Length);
            var reply = new List<byte>();
            while (unit.BytesToRead > 0)
            {
                reply.Add((byte)unit.ReadByte());
            }
            Answer(reply.ToArray());
        }
    }
}
