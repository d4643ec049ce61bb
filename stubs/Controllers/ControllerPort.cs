// Stand-in: the serial line with a controller at its far end. Each protocol's stand-in derives
// from this class, parses the frames the host writes and queues the controller's answers.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using DataProtocol.Communication;

namespace Stubs.Controllers
{
    public abstract class ControllerPort : ISerialPort
    {
        private readonly Queue<byte> output = new Queue<byte>();

        /// <summary>Bytes written by the host that the controller has not consumed yet.</summary>
        protected readonly List<byte> Input = new List<byte>();

        /// <summary>When set, the controller takes what it is sent and answers nothing.</summary>
        public bool Silent { get; set; }

        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public int DataBits { get; set; }
        public StopBits StopBits { get; set; }
        public Handshake Handshake { get; set; }
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }
        public bool IsOpen { get; private set; }
        public int BytesToRead { get { lock (output) return output.Count; } }

        public CSerialPortSettings Settings
        {
            get { return new CSerialPortSettings(BaudRate, DataBits, StopBits, Parity, Handshake); }
            set
            {
                BaudRate = value.Baudrate;
                DataBits = value.Databits;
                Parity = value.ComParity;
                StopBits = value.Stopbits;
                Handshake = value.Handshake;
            }
        }

        public void Open() { IsOpen = true; }

        public void Close() { IsOpen = false; }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (!IsOpen) throw new InvalidOperationException("port closed");
            for (int i = 0; i < count; i++) Input.Add(buffer[offset + i]);
            OnReceived();
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            int n = 0;
            while (n < count) buffer[offset + n++] = (byte)ReadByte();
            return n;
        }

        /// <summary>Like a real port, an empty line throws TimeoutException.</summary>
        public int ReadByte()
        {
            if (!IsOpen) throw new InvalidOperationException("port closed");
            lock (output)
            {
                if (output.Count == 0) throw new TimeoutException();
                return output.Dequeue();
            }
        }

        /// <summary>Called after each write; consumes complete frames from Input.</summary>
        protected abstract void OnReceived();

        protected void Answer(params byte[] data)
        {
            if (Silent) return;
            lock (output) foreach (byte b in data) output.Enqueue(b);
        }

        /// <summary>Removes and returns the first count bytes of Input.</summary>
        protected byte[] Take(int count)
        {
            byte[] frame = Input.GetRange(0, count).ToArray();
            Input.RemoveRange(0, count);
            return frame;
        }
    }
}
