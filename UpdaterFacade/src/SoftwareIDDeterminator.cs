using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using DataProtocol;
using DataProtocol.Protocol.ProtocolInterface;
using UpdaterFacade.Database;
using UpdaterFacade.Helper;

namespace UpdaterFacade
{
    /// <summary>
    /// Looks for a controller on the serial line: between Start and Stop a background thread asks
    /// each of the Protocols in turn for the software ID, until one answers. Then, or when it is
    /// stopped, SoftwareID is raised; "XXXXX" means no device answered.
    /// </summary>
    public class SoftwareIDDeterminator : ObservableObject
    {
        public const string NoDevice = "XXXXX";
        private const int PollInterval = 200;

        private readonly DatabaseReader dbReader;
        private Thread thread;
        private volatile bool stopRequested;

        public SoftwareIDDeterminator(DatabaseReader dbReader)
        {
            this.dbReader = dbReader;
            SoftwareID = NoDevice;
            ConstantId = "";
            ModelName = "";
            BetaID = "";
        }

        public List<IProtocol> Protocols { get; set; }
        public string SoftwareID { get; private set; }
        public string ConstantId { get; private set; }
        public string ModelName { get; private set; }
        public string BetaID { get; private set; }

        public void Start()
        {
            if (thread != null && thread.IsAlive)
            {
                return;
            }
            stopRequested = false;
            thread = new Thread(Scan) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            stopRequested = true;
        }

        private void Scan()
        {
            List<IProtocol> protocols = Protocols ?? new List<IProtocol>();
            IProtocol found = null;
            uint id = 0;
            while (!stopRequested && found == null)
            {
                found = protocols.FirstOrDefault(protocol => TryReadID(protocol, out id));
                if (found == null)
                {
                    Thread.Sleep(PollInterval);
                }
            }

            SoftwareID = found == null ? NoDevice : "ID" + id.ToString("X");
            ModelName = "";
            ConstantId = "";
            BetaID = "";
            if (found != null)
            {
                ReadDetails(found);
            }
            OnPropertyChanged("SoftwareID");
        }

        /// <summary>
        /// The extended ID where the controller has one, else the 16-bit one, as the download file
        /// names are made.
        /// </summary>
        private static bool TryReadID(IProtocol protocol, out uint id)
        {
            id = 0;
            try
            {
                if (protocol.ProtocolInit() != E_RESULT.OK)
                {
                    return false;
                }
                ushort shortID = 0;
                if (protocol.ReadInfoExt(ref id) == E_RESULT.OK)
                {
                    return true;
                }
                if (protocol.ReadInfo(ref shortID) == E_RESULT.OK)
                {
                    id = shortID;
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                protocol.CleanUp();
            }
        }

        /// <summary>
        /// The model name is the version text the controller sends; the beta ID comes from the
        /// database; the constant ID is read from the EEPROM info constants that the database names
        /// for this software, prefixed as its formatter says.
        /// </summary>
        private void ReadDetails(IProtocol protocol)
        {
            try
            {
                if (protocol.ProtocolInit() == E_RESULT.OK)
                {
                    byte[] version;
                    if (protocol.ReadSWVersion(out version) == E_RESULT.OK)
                    {
                        ModelName = Encoding.ASCII.GetString(version).Trim('\0', ' ');
                    }
                    if (dbReader != null)
                    {
                        BetaID = dbReader.GetBetaIDFromDatabase(SoftwareID) ?? "";
                        ConstantId = ReadConstantId(protocol as IProtocolRamMonitorNordavia, dbReader.getEEpromInfoVariablesFromSoftwareID(SoftwareID));
                    }
                }
            }
            catch (Exception)
            {
                // Details are extras: a controller that cannot give them keeps its software ID.
            }
            finally
            {
                protocol.CleanUp();
            }
        }

        private static string ReadConstantId(IProtocolRamMonitorNordavia protocol, InfoVariables info)
        {
            if (protocol == null || info == null || info.mapInfo.Count == 0)
            {
                return "";
            }
            StringBuilder text = new StringBuilder(Prefix(info.formatter));
            foreach (MapInfo entry in info.mapInfo.Values.OrderBy(entry => entry.Address))
            {
                for (uint i = 0; i < entry.Size; i++)
                {
                    byte[] data;
                    if (protocol.Read1bCommand_Send(entry.Address + i) != E_RESULT.OK || protocol.Read1bCommand_Result(out data) != E_RESULT.OK)
                    {
                        return "";
                    }
                    text.Append((data[0] & entry.Bitmask).ToString("X2"));
                }
            }
            return text.ToString();
        }

        private static string Prefix(ConstantIdFormatter formatter)
        {
            switch (formatter)
            {
                case ConstantIdFormatter.ASNumberIdentifier:
                    return "AS";
                case ConstantIdFormatter.PNumberIdentifier:
                    return "P";
                case ConstantIdFormatter.ConstantTableNumberIdentifier:
                    return "CT";
                default:
                    return "";
            }
        }
    }
}
