/*
 * Implements the driver hooks for a Renesas SH7046 device through IProtocolRenesasSH7046, with a
 * fixed page size of 128. Setup syncs the serial link at falling baud rates. Opening in write mode
 * runs a fixed sequence: kernel loading, device and clock selection, a baud-rate increase, and
 * boot and blank checks. Opening in read mode, erasing and closing send nothing.
 * DriverPrepareWrite enters programming mode, each page goes out through WriteData, and
 * FinishWrite ends each written region. Verification compares a wrapping 32-bit byte sum with the
 * four checksum bytes the device returns; blank checking and reading are not supported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DataProtocol.Exceptions;
using DataProtocol;
using DataProtocol.Protocol;
using DataProtocol.Protocol.ProtocolInterface;
using DataProtocol.Updater;
using DataProtocol.Parser;

namespace UpdaterFacade.Updater
{
    public class CUpdaterSoftwareRenesasSH7046 : CUpdaterSoftware
    {
        private IProtocolRenesasSH7046 protocolRenesasSH;
        private byte[] deviceCode;
        /// <summary>
        /// Tried in this order, fastest first; the first rate the device accepts is kept.
        /// </summary>
        private List<int> possibleBaudrates = new List<int> { 115200, 57600, 38400, 19200, 9600 };
        private const int data_page_size = 128; //128 bytes per page

        public CUpdaterSoftwareRenesasSH7046(IProtocolRenesasSH7046 protocol, IMemoryMap memoryMap, Logger Logger, CParsedData data)
        : base(memoryMap, Logger, data)
        {
            protocolRenesasSH = protocol;
            // A fixed four-byte code handed to SelectDevice in the write-mode open sequence.
            deviceCode = new byte[] { 0x30, 0x34, 0x30, 0x37 };
            // Set here instead of being negotiated, so every MemoryMap the base class builds uses
            // 128 as its page size.
            this.PageSize = data_page_size; // approximately 128 bytes per block
        }

        protected override void DriverOpen(Mode mode)
        {
            // Only write mode talks to the device; in read mode nothing is sent before the
            // checksum query.
            if (mode == Mode.Write)
            {
                List<Action> functionCalls = new List<Action>();
                functionCalls.Add(() => { protocolRenesasSH.LoadMicroKernel(); });
                functionCalls.Add(() => { protocolRenesasSH.SelectDevice(deviceCode); });
                functionCalls.Add(() => { protocolRenesasSH.SelectClockMode(CProtocolRenesasSH7046.E_ClockMode.Mode3); });
                functionCalls.Add(() => { this.AdjustToHigherBaudrate(); });
                functionCalls.Add(() => { protocolRenesasSH.LoadMainKernel(); });
                functionCalls.Add(() => { protocolRenesasSH.EnsureBootStatusVerified(); });
                functionCalls.Add(() => { protocolRenesasSH.EnsureDeviceBlank(); });

                // Must match functionCalls in length and order, because the index of the failing
                // call selects the message.
                string[] errorMessages = { "UPSH_LoadMicroKernelError", "UPSH_SelectDeviceError", "UPSH_SelectClockModeError", "UPSH_ChangeBaudrateFailed", "UPSH_LoadMainKernelFailed", "UPSH_BootStatusError", "UPSH_DeviceBlankError" };

                InvokeFunctionCallsAndLogErrorMsg(functionCalls, errorMessages);
            }
        }

        protected override bool DriverCheckBlank() { throw new NotSupportedException(); }       

        /// <summary>
        /// Stops at the first ChangeBaudRate that returns true; if all five return false it throws,
        /// and the open sequence logs UPSH_ChangeBaudrateFailed.
        /// </summary>
        private void AdjustToHigherBaudrate()
        {
            foreach (int baudrate in possibleBaudrates)
            {
                if(protocolRenesasSH.ChangeBaudRate(baudrate))
                {
                    return;
                }
            }

            throw new DUAException("Failed to change the baudrate");
        }

        /// <summary>
        /// Sends nothing, so WriteUpdate's erase step has no effect on this device.
        /// </summary>
        protected override void DriverErase() { }

        protected override void DriverPrepareWrite()
        {
            List<Action> functionCalls = new List<Action>();
            functionCalls.Add(() => { protocolRenesasSH.EnsureBootStatusVerified(); });
            functionCalls.Add(() => { protocolRenesasSH.EnsureBootStatusVerified(); });
            functionCalls.Add(() => { protocolRenesasSH.EnterProgrammingMode(); });
            functionCalls.Add(() => { protocolRenesasSH.LoadWriteProgram(); });

            string[] errorMessages = { "UPSH_BootStatusVerifyFailed", "UPSH_BootStatusVerifyFailed", "UPSH_EnterProgramModeError", "UPSH_LoadWriteProgramError" };
            InvokeFunctionCallsAndLogErrorMsg(functionCalls, errorMessages);
        }

        /// <summary>
        /// idx counts the calls that have returned, so when one throws, idx is that call's
        /// position. For example, if SelectDevice (the second call) throws, idx is 1 and
        /// errorMessages[1] is logged before the original exception is rethrown unchanged.
        /// </summary>
        private void InvokeFunctionCallsAndLogErrorMsg(List<Action> functionCalls, string[] errorMessages)
        {
            int idx = 0;
            try
            {
                foreach(Action functionCall in functionCalls)
                {
                    functionCall();
                    ++idx;
                }
            }
            catch
            {
                Logger.Log(this, errorMessages[idx], E_DEBUG_LEVEL.INFO);
                throw;
            }
        }

        protected override void DriverWrite(Page page)
        {
            // An exception here ends WriteUpdate with FALSE after the driver is closed.
            protocolRenesasSH.WriteData(page);
        }

        protected override void DriverEndWrite()
        {
            // Called once per written region, after its last page.
            protocolRenesasSH.FinishWrite();
        }

        protected override void DriverClose() { }

        protected override void DriverSetupCommunication()
        {
            // Tries 9600, then 4800, then 2400 baud; only when all three throw is the error logged
            // and replaced by a DUAException, which Init reports as FALSE.
            try
            {
                protocolRenesasSH.OpenCommunicationAndSyncBaudrate(9600);
            }
            catch
            {
                try
                {
                    protocolRenesasSH.OpenCommunicationAndSyncBaudrate(4800);
                }
                catch
                {
                    try
                    {
                        protocolRenesasSH.OpenCommunicationAndSyncBaudrate(2400);
                    }
                    catch
                    {
                        Logger.Log(this, "UPSH_CannotSetUpCom", E_DEBUG_LEVEL.INFO);
                        throw new DUAException("Cannot set up communication");
                    }
                }
            }
        }

        protected override void DriverTearDownCommunication()
        {
            protocolRenesasSH.CleanUp();
        }

        protected override void InitChecksum(out object checksum)
        {
            checksum = 0U;
        }

        protected override void UpdateChecksum(Page page, ref object currentChecksum)
        {
            // Adds each byte to a 32-bit sum that wraps modulo 2^32.
            UInt32 localChecksum = (UInt32)currentChecksum;
            foreach (byte b in page.Data)
            {
                localChecksum += b;
            }

            currentChecksum = localChecksum;
        }

        protected override bool DriverVerify(object checksum)
        {
            byte[] verified = new byte[4];
            // The device bytes are read as big-endian: on a little-endian host they are reversed
            // first, so {00, 00, 01, 02} gives 0x102 on either byte order.
            verified = protocolRenesasSH.GetDeviceCheckSum();

            int verifiedChecksum;
            if (BitConverter.IsLittleEndian)
                verifiedChecksum = BitConverter.ToInt32(verified.Reverse().ToArray(), 0);
            else
                verifiedChecksum = BitConverter.ToInt32(verified, 0);

            // The boxed UInt32 is converted to Int32 here; a sum above Int32.MaxValue makes
            // Convert.ToInt32 throw OverflowException, which callers handle like any other
            // verification failure.
            return verifiedChecksum == Convert.ToInt32(checksum);
        }

        /// <summary>
        /// If VerifyUpdate falls back to reading, this exception passes out of it after
        /// DriverClose.
        /// </summary>
        protected override byte[] DriverRead(uint startAddress)
        {
            throw new NotSupportedException();
        }
    }
}
