/*
 * Drives a Renesas RX66T device through its protocol interface using 256-byte pages. Setup queries
 * the device type, sets the endian notation and the clock frequencies from the parameters, fixes
 * the baud rate and, when ID authentication is enabled, sends the serial programming ID. Erase
 * clears the user area with one command and then blank-checks only pages flagged for erase,
 * grouped into address ranges by GetMemoryMapGroups; DriverCheckBlank uses the same grouping.
 * Writes dispatch on each page's memory type, and verification compares a 32-bit byte sum with the
 * device's checksum.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DataProtocol;
using DataProtocol.Parser;
using DataProtocol.Protocol.ProtocolInterface;

using UpdaterFacade.Model;

namespace UpdaterFacade.Updater
{
	public class CUpdaterRenesasRX66T : CUpdaterSoftware
	{
		public const string ExclusionFilter = null;

		public CUpdaterRenesasRX66T(IProtocolRenesasRX66T protocol
															, DataProtocol.Updater.IMemoryMap memoryMap
															, Logger _Logger, CParsedData data
															, RenesasRX66TParameter parameters)
			: base(memoryMap, _Logger, data)
		{
			PageSize = 256;
			this.parameters = parameters;
			this.protocol = protocol;
			Logger.Log(this, "UPR_RenesasRX66TUpdaterReady", E_DEBUG_LEVEL.DEBUG);
		}

		protected override void DriverOpen(Mode mode)
		{
		}

		protected override bool DriverCheckBlank()
		{
			bool l_isMemoryBlank = true;

			// Pages are sorted by start address, so both the groups and the first/last fallback
			// follow address order.
			List<Page> l_sortedPages = MemoryMap.GetPages().OrderBy(page => page.Start).ToList();

			List<DataProtocol.Updater.MemMapEntry> l_attachedGroups = MemoryMap.GetMemoryMapGroups(l_sortedPages);
			// With more than one group, each range is checked and the loop stops at the first
			// non-blank one; a null or single-group result falls back to one range from the lowest
			// start to the last sorted page's end.
			if (l_attachedGroups != null && l_attachedGroups.Count > 1)
			{
				foreach (var group in l_attachedGroups)
				{
					l_isMemoryBlank = this.protocol.IsBlank(group.Start, group.End);
					if (!l_isMemoryBlank)
						break;
				}
			}
			else
				return this.protocol.IsBlank(l_sortedPages.First().Start, l_sortedPages.Last().End);

			return l_isMemoryBlank;
		}

		protected override void DriverClose()
		{
		}

		protected override void DriverSetupCommunication()
		{
			this.protocol.OpenCommunicationAndSyncBaudrate();
			this.protocol.GetDeviceType();
			this.protocol.SetEndianNotation();
			this.protocol.SetClockFrequencies(this.parameters.InputFrequency, this.parameters.SystemClockMultiplier, this.parameters.PeripheralClockMultiplier);
			AdjustToHigherBaudrate();
			// A false result aborts setup with a DUAException.
			if (!SetProtectionId())
				throw new DataProtocol.Exceptions.DUAException("Wrong device code");
		}

		protected override void DriverTearDownCommunication()
		{
			this.protocol.CloseCommunication();
		}

		protected override void DriverErase()
		{
			Logger.Log(this, "UPR_Erase user area", E_DEBUG_LEVEL.DEBUG);
			// One command erases the data, and the loop below only confirms the result.
			this.protocol.EraseData();

			bool l_isMemoryBlank = true;

			List<Page> l_sortedPages = MemoryMap.GetPages()
				.Where(page => page.Erase).OrderBy(page => page.Start).ToList();
			List<DataProtocol.Updater.MemMapEntry> l_attachedGroups = MemoryMap.GetMemoryMapGroups(l_sortedPages);

			foreach (var group in l_attachedGroups)
			{
				l_isMemoryBlank = protocol.IsBlank(group.Start, group.End);
				if (!l_isMemoryBlank)
					break;
			}

			if (!l_isMemoryBlank)
				throw new DataProtocol.Exceptions.BlankCheckException("DriverErase failed, memory not blank");
		}

		protected override void DriverPrepareWrite()
		{
		}

		protected override void DriverWrite(Page p)
		{
			try
			{
				// Code and data flash go through WritePage and option settings through
				// WriteOptionSettings; pages of any other type are not sent.
				if (p.Type == DataProtocol.Updater.MemoryType.CodeFlash
					|| p.Type == DataProtocol.Updater.MemoryType.DataFlash)
					this.protocol.WritePage(p);
				else if (p.Type == DataProtocol.Updater.MemoryType.OptionSettings)
					this.protocol.WriteOptionSettings(p);
			}
			catch
			{
				Logger.Log(this, "UPR_BlockProgrammingFailed", p.Start.ToString("X6"), E_DEBUG_LEVEL.INFO);
				throw;
			}
		}

		protected override void DriverEndWrite()
		{
		}

		protected override void InitChecksum(out object checksum)
		{
			checksum = (uint)0;
		}

		protected override void UpdateChecksum(Page p, ref object currentChecksum)
		{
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
			// The end address is inclusive, for example start 0x1000 with PageSize 256 reads up to
			// 0x10FF.
			return this.protocol.ReadBlock(startAddress, startAddress + PageSize - 1);
		}

		private void AdjustToHigherBaudrate()
		{
			// The rate is fixed at 38400 and does not depend on the parameters.
			this.protocol.SetBaudRate(38400);
		}

		private bool SetProtectionId()
		{
			// The programming ID is sent only when the device reports ID authentication mode;
			// otherwise the method returns true.
			if (this.protocol.IsIDAuthenticationModeEnabled())
			{
				if (!this.protocol.SetSerialProgrammingID())
				{
					Logger.Log(this, "UPR_DeviceCodeError", E_DEBUG_LEVEL.INFO);
					return false;
				}
			}

			return true;
		}

		private new Dictionary<Tuple<uint, uint>, int> erasureBlocks;
		private RenesasRX66TParameter parameters;
		private IProtocolRenesasRX66T protocol;
	}
}
