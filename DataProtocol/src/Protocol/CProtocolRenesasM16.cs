/*
 * Runs a flash-programming session over a serial link, where each command is a single code byte
 * followed by address or parameter bytes. OpenCommunicationAndSyncBaudrate opens the port at 57600
 * baud and waits for the target's echo. EnsureIDMatched then puts the ID check into the matched
 * state, after which erase, lock check, blank check, page write, block read and checksum commands
 * can be sent. Erase and page write are bracketed by ClearStatusRegister and VerifyStatusRegister,
 * which polls the two status bytes until the ready bit is set and turns error and ID bits into
 * exceptions. All members share one communication object and switch its SuppressLogMessage flag
 * around reads that are expected to fail.
 */
using System;
using DataProtocol.Exceptions;
using DataProtocol.Protocol.ProtocolInterface;
using DataProtocol.Communication;
using DataProtocol.Parser;
using DataProtocol.Updater;

using System.Threading;
using System.Linq;

namespace DataProtocol.Protocol
{
    /// <summary>
    /// Public class CProtocolRenesasM16.
    /// Implements the IProtocolRenesasM16 interface.
    /// </summary>
    public class CProtocolRenesasM16 : IProtocolRenesasM16
    {
        private ICommunication communicationObj;
        private CLogger logger;

        /// <summary>
        /// Byte count ReadBlock expects in reply. Commands carry only address bits 8 to 23, so each
        /// one addresses a 256-byte page.
        /// </summary>
        private const int pageSize = 256;
        /// <summary>
        /// Number of reads GetChecksum attempts for its two-byte reply before the last exception is
        /// rethrown.
        /// </summary>
        private const int READ_MAX_RETRY = 10;
        /// <summary>
        /// Bounds both loops in VerifyStatusRegister. The eleventh failed read attempt throws, and
        /// so does the eleventh status poll.
        /// </summary>
        private const int CPU_STATUS_CHECK_MAX_RETRY = 10;

        /// <summary>
        /// CProtocolRenesasM16 constructor.
        /// </summary>
        /// <param name="communicationObj">Communication object.</param>
        /// <param name="logger">Logger object.</param>
        public CProtocolRenesasM16(ICommunication communicationObj, CLogger logger)
        {
            this.communicationObj = communicationObj;
            this.logger = logger;
        }

        /// <summary>
        /// Performs one status poll. Before any ID check this throws DUAIDCodeNotComparedException,
        /// like every other VerifyStatusRegister caller.
        /// </summary>
        public void EnsureCpuReady()
        {
            VerifyStatusRegister();
        }

        /// <summary>
        /// Must run before any other command. An already open port is reused, and the port settings
        /// are applied only after it is open.
        /// </summary>
        public void OpenCommunicationAndSyncBaudrate()
        {
            if (!communicationObj.IsOpen() && communicationObj.Open() != E_RESULT.OK)
            {
                throw new DUAException("Opening communication failed");
            }

            communicationObj.Settings = new CSerialPortSettings(57600, 8, System.IO.Ports.StopBits.One, System.IO.Ports.Parity.None, System.IO.Ports.Handshake.None);

            logger.Log(this, "UPR_EnablingReadWrite", E_DEBUG_LEVEL.DEBUG);
			if (SynchronizeBaudrate() != E_RESULT.OK)
			{
				throw new DUAException("Failed to synchronize baudrate");
			}
        }

        /// <summary>
        /// Only DUAIDCodeNotComparedException from the status check starts the ID-code attempts.
        /// Any other exception from ClearStatusRegister reaches the caller unchanged.
        /// </summary>
        public void EnsureIDMatched()
        {
            try
            {
                ClearStatusRegister();
            }
            catch (DUAIDCodeNotComparedException)
            {
                // Two 7-byte codes are tried in order, all 0x00 and then all 0xFF. The first one
                // whose status check passes ends the loop. A DUAException on the last code is
                // logged and rethrown.
                byte[][] IDCodes = new byte[][] { new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF } };
                for (int i = 0; i < IDCodes.Length; i++)
                {
                    try
                    {
                        RenesasIdCodeCheck(IDCodes[i]);
                        VerifyStatusRegister();
                        break;
                    }
                    catch (DUAException)
                    {
                        if (i == IDCodes.Length - 1)
                        {
                            logger.Log(this, "UPR_EnablingReadWriteFailed", E_DEBUG_LEVEL.INFO);
                            throw;
                        }
                    }
                }
            }
        }

        public void BlockErase(UInt32 address)
        {
            ClearStatusRegister();

            // The low address byte is dropped, so the block address is sent as bits 8 to 15 and
            // then bits 16 to 23. For example, 0x0F1234 is sent as 0x12, 0x0F. The trailing 0xD0
            // is fixed.
            byte[] dataEraseBlock = { (byte)E_COMMANDS.ERASE_BLOCK, 0x00, 0x00, 0xD0 };
            dataEraseBlock[1] = (byte)((address & 0xFF00) >> 8);
            dataEraseBlock[2] = (byte)((address & 0xFF0000) >> 16);

            CProtocolHelper.WriteBytes(communicationObj, dataEraseBlock, 0, dataEraseBlock.Length);

            VerifyStatusRegister();
        }

        public bool CheckBlockLockStatus(UInt32 address)
        {
            // The status register is cleared first, but the status is not verified after the lock
            // query.
            ClearStatusRegister();

            byte[] dataCheckLockStatus = { (byte)E_COMMANDS.CHECK_LOCKSTATUS, 0x00, 0x00 };
            dataCheckLockStatus[1] = (byte)((address & 0xFF00) >> 8);
            dataCheckLockStatus[2] = (byte)((address & 0xFF0000) >> 16);

            CProtocolHelper.WriteBytes(communicationObj, dataCheckLockStatus, 0, dataCheckLockStatus.Length);

            byte[] readLockStatus = CProtocolHelper.ReadNumberOfBytes(communicationObj, 1, 0);
            // A 0x00 reply means locked and returns true, 0x40 returns false, and any other byte
            // throws.
            if (readLockStatus[0] == (byte)E_LOCK_STATUS.LOKED)
            {
                return true;
            }
            else if (readLockStatus[0] == (byte)E_LOCK_STATUS.UNLOCKED)
            {
                return false;
            }
            else
            {
                throw new DUAException("unknown error!");
            }
        }

        /// <summary>
        /// Sends no status clear. A blank range returns true only when the 4-byte reply echoes
        /// endAddress and ends with 0xFF. A failed read is logged as unsupported and returns false
        /// without throwing.
        /// </summary>
        public bool CheckBlank(UInt32 startAddress, UInt32 endAddress)
        {
            byte[] dataCheckBlank = { (byte)E_COMMANDS.CHECK_BLANK, 0x00, 0x00, 0x00, 0x00 };
            dataCheckBlank[1] = (byte)((startAddress & 0xFF00) >> 8);
            dataCheckBlank[2] = (byte)((startAddress & 0xFF0000) >> 16);
            dataCheckBlank[3] = (byte)((endAddress & 0xFF00) >> 8);
            dataCheckBlank[4] = (byte)((endAddress & 0xFF0000) >> 16);

            byte[] result = new byte[4];

            CProtocolHelper.WriteBytes(communicationObj, dataCheckBlank, 0, dataCheckBlank.Length);
            try
            {
                communicationObj.SuppressLogMessage = true;
                result = CProtocolHelper.ReadNumberOfBytes(communicationObj, 4, 0);
                communicationObj.SuppressLogMessage = false;
            }
            catch
            {
                communicationObj.SuppressLogMessage = false;
                logger.Log(this, "UPR_BlankCheckNotSupported", E_DEBUG_LEVEL.INFO);
                return false;
            }
            // The first three reply bytes form a little-endian address. For example, FF FF 0F
            // gives 0x0FFFFF, which matches an endAddress of 0x0FFFFF.
            int replyAddress = result[0] + result[1] * 256 + result[2] * 65536;

            if (replyAddress != endAddress || result[3] != 255)
            {
                logger.Log(this, "UPR_BlankCheckFailed", replyAddress.ToString("X6"), E_DEBUG_LEVEL.INFO);
                return false;
            }

            return true;
        }

        public void WritePage(Page page)
        {
            ClearStatusRegister();

            UInt32 startAddress = page.Start;
            // The page data is written raw after the 3-byte header. Its length is not checked
            // against pageSize here.
            byte[] dataToWrite = page.Data.ToArray();

            byte[] dataWritePage = { (byte)E_COMMANDS.WRITE, 0x00, 0x00 };
            dataWritePage[1] = (byte)((startAddress & 0xFF00) >> 8);
            dataWritePage[2] = (byte)((startAddress & 0xFF0000) >> 16);

            communicationObj.Write(dataWritePage, 0, dataWritePage.Length);
            communicationObj.Write(dataToWrite, 0, dataToWrite.Length);

            VerifyStatusRegister();
        }

        public UInt16 GetChecksum(IMemoryMap memoryMap)
        {
            // The range runs from the first page's start to the last page's end. LINQ First()
            // throws on a map with no pages.
            UInt32 startAddress = memoryMap.GetPages().First().Start;
            UInt32 endAddress = memoryMap.GetPages().Last().End;

            UInt16 result = 0;

            byte[] dataChecksum = { (byte)E_COMMANDS.GET_CHECKSUM, 0x00, 0x00, 0x00, 0x00 };
            dataChecksum[1] = (byte)((startAddress & 0xFF00) >> 8);
            dataChecksum[2] = (byte)((startAddress & 0xFF0000) >> 16);
            dataChecksum[3] = (byte)((endAddress & 0xFF00) >> 8);
            dataChecksum[4] = (byte)((endAddress & 0xFF0000) >> 16);

            byte[] buffer = new byte[2];

            communicationObj.Write(dataChecksum, 0, dataChecksum.Length);
            // Only the read is retried and the command is not resent. Each failure logs a dot, and
            // the tenth failure rethrows.
            for (int i = 0; i < READ_MAX_RETRY; i++)
            {
                try
                {
                    communicationObj.SuppressLogMessage = true;
                    buffer = CProtocolHelper.ReadNumberOfBytes(communicationObj, 2, 0);
                }
                catch
                {
                    // to avoid frequently outputting this log message from the same code location
                    communicationObj.SuppressLogMessage = false;
                    logger.Log(this, ".", E_DEBUG_LEVEL.INFO, false);
                    if (i < (READ_MAX_RETRY - 1))
                    {
                        continue;
                    }
                    else
                    {
                        throw;
                    }
                }
                communicationObj.SuppressLogMessage = false;
                break;
            }
            // Little-endian: bytes 0x34, 0x12 give 0x1234.
            result = (UInt16)(buffer[0] + (buffer[1] << 8));

            logger.Log(this, "UPR_CpuCrc", result.ToString("X4"), E_DEBUG_LEVEL.DEBUG);
            return result;
        }

        /// <summary>
        /// Sends no status clear or verify. The reply is exactly pageSize bytes starting at the
        /// page that holds the address.
        /// </summary>
        public byte[] ReadBlock(UInt32 address)
        {
            byte addressLS = (byte)((address & 0xFF00) >> 8);
            byte addressMS = (byte)((address & 0xFF0000) >> 16);

            byte[] dataSend = { (byte)E_COMMANDS.READ, addressLS, addressMS };

            CProtocolHelper.WriteBytes(communicationObj, dataSend, 0, dataSend.Length);

            return CProtocolHelper.ReadNumberOfBytes(communicationObj, pageSize, 0);
        }

        public void CloseCommunication()
        {
            if (communicationObj.IsOpen() && communicationObj.Close() != E_RESULT.OK)
            {
                throw new DUAException("Failed to tear down the communication");
            }
        }

        /// <summary>
        /// Every caller passes through the full status check here, so an unmatched ID or a leftover
        /// error bit throws before the caller's own command is sent.
        /// </summary>
        private void ClearStatusRegister()
        {
            byte[] dataClearStatus = new byte[] { (byte)E_COMMANDS.CLEAR_REGISTER };

            CProtocolHelper.WriteBytes(communicationObj, dataClearStatus, 0, dataClearStatus.Length);
            VerifyStatusRegister();
        }

        /// <summary>
        /// Check alt status register on Renesas M16.
        /// </summary>
        private void VerifyStatusRegister()
        {
            E_RESULT _result;
            int outerErrorCount = 0;
            int innerErrorCount = 0;

            byte[] dataReadStatus = new byte[] { (byte)E_COMMANDS.READ_REGISTER };

            byte[] rxEvent = new byte[2];

            // The inner loop resends the status request only while Read returns FALSE. The outer
            // loop repeats while bit 0x80 of the first byte is clear.
            do
            {
                innerErrorCount = 0;

                _result = E_RESULT.FALSE;
                while (E_RESULT.FALSE == _result)
                {
                    CProtocolHelper.WriteBytes(communicationObj, dataReadStatus, 0, dataReadStatus.Length);

                    _result = communicationObj.Read(rxEvent);

                    innerErrorCount++;
                    if (innerErrorCount > CPU_STATUS_CHECK_MAX_RETRY)
                    {
                        throw new DUAGetResponseException("Read Error");
                    }
                }

                outerErrorCount++;

                if (outerErrorCount > CPU_STATUS_CHECK_MAX_RETRY)
                {
                    throw new DUAException("CPU is Busy");
                }
            }
            while ((rxEvent[0] & (byte)STATUS_MASK.CPU_BUSY) != (byte)STATUS_RESULT.CPU_READY);

            // Errors are checked in order once the target is ready: program bit 0x10 and erase bit
            // 0x20 in the first byte, then timeout bit 0x02 in the second byte.
            if ((rxEvent[0] & (byte)STATUS_MASK.PROGRAM) != 0)
            {
                throw new DUAException("Program Error");
            }

            if ((rxEvent[0] & (byte)STATUS_MASK.ERASE) != 0)
            {
                throw new DUAException("Erase Error");
            }

            if ((rxEvent[1] & (byte)STATUS_MASK.TIMEOUT) != 0)
            {
                throw new DUAException("Timeout Error");
            }

            // Bits 0x0C of the second byte give the ID state. For example, 0x0C means matched and
            // the method returns, 0x04 means mismatched, and 0x00 raises the not-compared
            // exception that EnsureIDMatched handles.
            switch (rxEvent[1] & (byte)STATUS_MASK.ID_CODE_STATUS)
            {
                case (byte)STATUS_RESULT.ID_NOT_COMPARED:
                    {
                        throw new DUAIDCodeNotComparedException("ID not yet compared");
                    }

                case (byte)STATUS_RESULT.ID_MISMATCHED:
                    {
                        throw new DUAException("ID mismatched");
                    }

                case (byte)STATUS_RESULT.ID_CANNOT_BE_COMPARED:
                    {
                        throw new DUAException("ID cannot be compared");
                    }

                case (byte)STATUS_RESULT.ID_MATCHED:
                    {
                        // no exception
                        break;
                    }

                default:
                    {
                        throw new DUAException("Unknown Error");
                    }
            }
        }

        /// <summary>
        /// Check sync response from M16.
        /// </summary>
        /// <returns>E_RESULT.OK if function successful, E_RESULT.FALSE if function was not successful.</returns>
        private E_RESULT SynchronizeBaudrate()
        {
            // Sends 17 zero bytes 15 ms apart, then reads a single byte.
            byte[] dataSync = { 0x00 };
            byte[] echoBack = new byte[1];
            E_RESULT _result;

            // シリアルインターフェースアダプタが書き込みデータのキャッシュを持ってることがあるので、送信バッファをしっかり埋める。
            for (int count = 0; count < 17 /* should be fitted to a serial interface adapter to be used */; count++)
            {
                communicationObj.Write(dataSync, 0, dataSync.Length);
                Thread.Sleep(15);
            }

            communicationObj.SuppressLogMessage = true;
            _result = communicationObj.Read(echoBack);
            communicationObj.SuppressLogMessage = false;

            // A read timeout counts as success. Otherwise a non-TIMEOUT result is kept only if the
            // echoed byte is 0xB0, and any other byte yields FALSE.
            if (E_RESULT.TIMEOUT == _result)
            {
                _result = E_RESULT.OK;
            }
            else
            {
                if (echoBack[0] != 0xB0)
                {
                    _result = E_RESULT.FALSE;
                }
            }

            return _result;

        }

        /// <summary>
        /// Bare Renesas id code check.
        /// </summary>
        /// <param name="IdCode">ID code to be used at comparison.</param>
        private void RenesasIdCodeCheck(byte[] IdCode)
        {
            // The frame is the command byte, four fixed bytes and the 7-byte code, 12 bytes in
            // all. No reply is read here; the result shows up in the next status check.
            byte[] dataToSend = (new byte[] { (byte)E_COMMANDS.CHECK_IDCODE, 0xDF, 0xFF, 0x0F, 0x07 }).Concat(IdCode).ToArray();
            CProtocolHelper.WriteBytes(communicationObj, dataToSend, 0, dataToSend.Length);
        }

        /// <summary>
        /// Command list.
        /// </summary>
        public enum E_COMMANDS : byte
        {
            CLEAR_REGISTER = 0x50,
            READ_REGISTER = 0x70,
            CHECK_IDCODE = 0xF5,
            CHECK_LOCKSTATUS = 0x71,
            CHECK_BLANK = 0xF7,
            WRITE = 0x41,
            READ = 0xFF,
            GET_CHECKSUM = 0xF9,
            ERASE_BLOCK = 0x20
        }

        // Lock Status
        private enum E_LOCK_STATUS : byte
        {
            LOKED = 0x00,
            UNLOCKED = 0x40
        }

        // Status register bit mask
        private enum STATUS_MASK : byte
        {
            PROGRAM = 0x10,
            ERASE = 0x20,
            TIMEOUT = 0x02,
            ID_CODE_STATUS = 0x0C,
            CPU_BUSY = 0x80
        }

        // Expected values after `bit mask`
        public enum STATUS_RESULT : byte
        {
            PROGRAM_ERROR = 0x10,       // STATUS_MASK.PROGRAM
            ERASE_ERROR = 0x20,         // STATUS_MASK.ERASE
            TIMEOUT = 0x02,             // STATUS_MASK.TIMEOUT

            // STATUS_MASK.ID_CODE_STATUS
            ID_NOT_COMPARED = 0x00,
            ID_MISMATCHED = 0x04,
            ID_CANNOT_BE_COMPARED = 0x08,
            ID_MATCHED = 0x0C,

            /// <summary>
            /// CPU_READY equals the CPU_BUSY mask, so a set 0x80 bit means ready. A status byte of
            /// 0x80 ends polling, while 0x00 keeps polling.
            /// </summary>
            CPU_READY = 0x80            // STATUS_MASK.CPU_BUSY
        }
    }
}
