/*
 * Drives a Renesas RX device through its protocol interface using the base updater's hooks and
 * 256-byte pages. Setup selects the device code from the parameters, picks the clock mode and a
 * baud rate, then asks the device for its erasure blocks, which DriverErase later looks up by each
 * page's exact start and end addresses. Erase and write each run between begin and end mode
 * commands on the protocol. Verification compares a 32-bit byte sum over the written pages with
 * the checksum the device reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DataProtocol;
using DataProtocol.Parser;
using DataProtocol.Protocol;

using UpdaterFacade.Model;

namespace UpdaterFacade.Updater
{
	public class CUpdaterRenesasRX : CUpdaterSoftware
	{
		public const string ExclusionFilter = null;

		public CUpdaterRenesasRX(DataProtocol.Protocol.ProtocolInterface.IProtocolRenesasRX protocol
															, DataProtocol.Updater.IMemoryMap memoryMap
															, Logger _Logger, CParsedData data, RenesasRXParameter parameters)
			: base(memoryMap, _Logger, data)
		{
			PageSize = 256;
			this.parameters = parameters;
			this.protocol = protocol;
			Logger.Log(this, "UPR_RenesasUpdaterReady", E_DEBUG_LEVEL.DEBUG);
		}

		protected override void DriverOpen(Mode mode)
		{
		}

		protected override bool DriverCheckBlank()
		{
			bool l_isMemoryBlank = true;
			try
			{
				// Only a DUAGetResponseException is read as not blank; any other exception
				// propagates to the caller.
				this.protocol.CheckBlank();
			}
			catch (DataProtocol.Exceptions.DUAGetResponseException)
			{
				l_isMemoryBlank = false;
			}

			return l_isMemoryBlank;
		}

		protected override void DriverClose()
		{
		}

		protected override void DriverSetupCommunication()
		{
			this.protocol.OpenCommunicationAndSyncBaudrate();
			try
			{
				// A failed device selection is logged as a device-code error and rethrown,
				// stopping the rest of setup.
				this.protocol.SelectDevice(this.parameters.DeviceCode);
			}
			catch (Exception)
			{
				Logger.Log(this, "UPR_DeviceCodeError", E_DEBUG_LEVEL.INFO);
				throw;
			}

			this.protocol.SelectClockMode();
			AdjustToHigherBaudrate();
			// This fills the block table that DriverErase depends on, so setup has to complete
			// before erasing.
			this.erasureBlocks = this.protocol.ErasureBlockInformationInquiry();

			this.protocol.PEStateTransition();
		}

		protected override void DriverTearDownCommunication()
		{
			this.protocol.CloseCommunication();
		}

		protected override void DriverErase()
		{
			List<Page> pages = this.MemoryMap.GetPages();

			// Check for block locked and print in logger.
			foreach (Page p in pages)
			{
				// Locked blocks are only logged; erasing proceeds regardless.
				if (this.protocol.CheckBlockLockStatus(p.End))
				{
					this.Logger.Log(this, "Block {0} is locked..", p.End.ToString("X6"), E_DEBUG_LEVEL.DEBUG);
				}
			}

			// Start erase mode
			this.protocol.BeginEraseMode();

			foreach (Page p in pages)
			{
				this.Logger.Log(this, "UPR_BlockErase", p.Start.ToString("X8"), p.End.ToString("X8"), E_DEBUG_LEVEL.DEBUG);
				try
				{
					// The key is the page's (Start, End) pair, so a page must match a block
					// returned by the inquiry exactly; any mismatch is logged and turned into an
					// AbortException.
					int l_blockId = this.erasureBlocks[Tuple.Create<uint, uint>(p.Start, p.End)];
					this.Logger.Log(this, ("block Id : " + l_blockId.ToString()), E_DEBUG_LEVEL.DEBUG);
					this.protocol.BlockErase((uint)l_blockId);
				}
				catch (System.Collections.Generic.KeyNotFoundException)
				{
					this.Logger.Log(this, "UPR_MemoryMapError", E_DEBUG_LEVEL.INFO);
					throw new Exceptions.AbortException(this);
				}
			}

			// End erase mode
			this.protocol.EndEraseMode();
			// The blank check runs only after erase mode has been ended.
			this.protocol.CheckBlank();
		}

		protected override void DriverPrepareWrite()
		{
			this.protocol.BeginWriteMode();
		}

		protected override void DriverWrite(Page p)
		{
			try
			{
				this.protocol.WritePage(p);
			}
			catch
			{
				Logger.Log(this, "UPR_BlockProgrammingFailed", p.Start.ToString("X6"), E_DEBUG_LEVEL.INFO);
				throw;
			}
		}

		protected override void DriverEndWrite()
		{
			this.protocol.EndWriteMode();
		}

		protected override void InitChecksum(out object checksum)
		{
			checksum = (uint)0;
		}

		protected override void UpdateChecksum(Page p, ref object currentChecksum)
		{
			// Bytes are summed into a 32-bit total, for example two bytes 0x01 and 0xFF add 0x100.
			uint l_checksum = (uint)currentChecksum;

			foreach (var data in p.Data)
				l_checksum += data;

			currentChecksum = l_checksum;
		}

		protected override bool DriverVerify(object checksum)
		{
			uint l_checksumLocal = (uint)checksum;
			uint l_checksumDevice = this.protocol.GetChecksum();
			if (l_checksumLocal == l_checksumDevice)
				return true;

			Logger.Log(this, "UPR_VerificationFailed", l_checksumLocal.ToString("X4"), l_checksumDevice.ToString("X4"), E_DEBUG_LEVEL.INFO);
			return false;
		}

		protected override byte[] DriverRead(uint startAddress)
		{
			return this.protocol.ReadBlock(startAddress);
		}

		private void AdjustToHigherBaudrate()
		{
			bool l_success = false;
			// Enum.GetValues returns values sorted by their underlying value, so reversing the
			// array tries the highest value first.
			Array values = Enum.GetValues(typeof(CProtocolRenesasRX.E_SUPPORTED_BAUDRATES));
			Array.Reverse(values);

			foreach (CProtocolRenesasRX.E_SUPPORTED_BAUDRATES baudrate in values)
			{
				try
				{
					// The enum value cast to int is passed as the rate, together with the clock
					// settings from the parameters.
					this.protocol.SelectBaudRate((int)baudrate, this.parameters.ClockFrequency
																										, this.parameters.SystemClockMultiplier
																										, this.parameters.PeripheralClockMultiplier);
					l_success = true;
					break;
				}
				catch (DataProtocol.Exceptions.DUAGetResponseException)
				{
					// A response failure moves on to the next lower rate; other exceptions leave
					// the loop.
					this.Logger.Log(this, "UPR_BaudrateError", ((int)baudrate).ToString(), E_DEBUG_LEVEL.INFO);
				}
			}

			if (!l_success)
				throw new DataProtocol.Exceptions.DUAException("Could not select any baudrate");
		}

		/// <summary>
		/// Maps a block's (start, end) address pair to the block id sent to BlockErase; declared
		/// with new, so it hides a base member of the same name.
		/// </summary>
		private new Dictionary<Tuple<uint, uint>, int> erasureBlocks;
		private RenesasRXParameter parameters;
		private DataProtocol.Protocol.ProtocolInterface.IProtocolRenesasRX protocol;
	}
}
