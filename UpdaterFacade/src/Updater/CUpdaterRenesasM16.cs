/*
 * Adapts the base updater's driver hooks to a Renesas M16 device reached through the injected
 * protocol object, using pages of 256 bytes. Setup syncs the baud rate and then checks the device
 * ID, writes go page by page after a CPU readiness check, and erase covers every page of the
 * memory map one block at a time. Verification compares a CRC-style 16-bit value, built page by
 * page by UpdateChecksum from a 0xFFFF start, with the value the device reports for the same
 * memory map.
 */
using System.Collections.Generic;
using System.Linq;
using DataProtocol;
using DataProtocol.Parser;

namespace UpdaterFacade.Updater
{
	public class CUpdaterRenesasM16 : CUpdaterSoftware
	{
		public const string ExclusionFilter = null;

		public CUpdaterRenesasM16(DataProtocol.Protocol.ProtocolInterface.IProtocolRenesasM16 protocol
															, DataProtocol.Updater.IMemoryMap memoryMap
															, Logger _Logger, CParsedData data)
			: base(memoryMap, _Logger, data)
		{
			PageSize = 256;
			this.protocol = protocol;
			Logger.Log(this, "UPR_RenesasUpdaterReady", E_DEBUG_LEVEL.DEBUG);
		}

		protected override void DriverOpen(Mode mode)
		{
		}

		protected override void DriverClose()
		{
		}

		protected override bool DriverCheckBlank()
		{
			// The single checked range runs from the first page's start to the last page's end, in
			// the order GetPages returns them.
			var l_pages = this.MemoryMap.GetPages();
			return this.protocol.CheckBlank(l_pages.First().Start, l_pages.Last().End);
		}

		protected override void DriverSetupCommunication()
		{
			this.protocol.OpenCommunicationAndSyncBaudrate();
			this.protocol.EnsureIDMatched();
		}

		protected override void DriverTearDownCommunication()
		{
			this.protocol.CloseCommunication();
		}

		protected override void DriverPrepareWrite()
		{
			this.protocol.EnsureCpuReady();
		}

		protected override void DriverWrite(Page p)
		{
			try
			{
				this.protocol.WritePage(p);
			}
			catch
			{
				// The start address is logged as six hex digits and the exception is rethrown, so
				// the caller still sees the failure.
				Logger.Log(this, "UPR_BlockProgrammingFailed", p.Start.ToString("X6"), E_DEBUG_LEVEL.INFO);
				throw;
			}
		}

		protected override void DriverEndWrite()
		{
		}

		protected override void DriverErase()
		{
			List<DataProtocol.Parser.Page> l_pages = this.MemoryMap.GetPages();

			for (int i = 0; i < l_pages.Count; i++)
			{
				// Blocks are identified by the page's end address; a locked block is only logged,
				// and erasing still goes ahead below.
				if (this.protocol.CheckBlockLockStatus(l_pages[i].End))
				{
					this.Logger.Log(this, "Block {0} is locked..", l_pages[i].End.ToString("X6"), E_DEBUG_LEVEL.DEBUG);
				}
			}

			for (int i = 0; i < l_pages.Count; i++)
			{
				this.Logger.Log(this, "UPR_BlockErase", l_pages[i].Start.ToString(), l_pages[i].End.ToString(), E_DEBUG_LEVEL.DEBUG);
				// Erase uses the same end-address convention as the lock query.
				this.protocol.BlockErase(l_pages[i].End);
			}

			uint start = l_pages.First().Start;
			uint end = l_pages.Last().End;

			this.protocol.CheckBlank(start, end);
		}

		protected override void InitChecksum(out object checksum)
		{
			checksum = (ushort)0xffff;
		}

		protected override void UpdateChecksum(DataProtocol.Parser.Page p, ref object currentChecksum)
		{
			// Between calls the running value is stored bit-reversed, so it is reversed back here
			// before any shifting; 0xFFFF from InitChecksum is unchanged by reversal.
			uint chucksum = (ushort)currentChecksum;
			uint crcd_buff = 0x00;
			InvertBitWise16(ref chucksum, ref crcd_buff);

			byte[] arrData = p.Data.ToArray();
			// The counter starts at 255 and the loop runs while it is at least 0, so exactly 256
			// bytes of arrData are consumed, matching PageSize.
			int l_num_of_bytes = 255;
			int i = 0;
			do
			{
				uint data_work = arrData[i];

				int j = 8;
				do
				{
					// The feedback bit is the register's top bit XOR the current data bit, and
					// data bits are taken least significant first.
					if (((chucksum & 0x8000) == 00 && (data_work & 0x01) != 0)
					|| ((chucksum & 0x8000) != 00 && (data_work & 0x01) == 0))
					{
						crcd_buff = 0x01;
					}
					else
					{
						crcd_buff = 0x00;
					}

					// These steps shift the register left by one and fold the feedback bit into
					// bits 0, 5 and 12, which is a CRC shift with polynomial 0x1021.
					uint buff = (chucksum & 0x00f) << 1;
					crcd_buff |= buff;

					if (((chucksum & 0x0010) == 00 && (crcd_buff & 0x01) != 0)
					|| ((chucksum & 0x0010) != 00 && (crcd_buff & 0x01) == 0))
					{
						crcd_buff |= 0x0020;
					}
					else
					{
						crcd_buff |= 0x0000;
					}

					buff = (chucksum & 0x07E0) << 1;
					crcd_buff |= buff;

					if (((chucksum & 0x0800) == 00 && (crcd_buff & 0x01) != 0)
						|| ((chucksum & 0x0800) != 00 && (crcd_buff & 0x01) == 0))
					{
						crcd_buff |= 0x1000;
					}
					else
					{
						crcd_buff |= 0x0000;
					}

					buff = (chucksum & 0x7000) << 1;
					chucksum = (crcd_buff | buff);

					// Clearing bit 0 and shifting right moves the next data bit into position 0
					// for the following round.
					data_work &= 0x00FE;
					data_work >>= 1;

					// Keeps the register at 16 bits after the left shifts.
					chucksum &= 0xffff;
					j--;
				} while (j > 0);

				l_num_of_bytes--;
				i++;
			} while (l_num_of_bytes >= 0);

			// Reversed again for storage, so the next page's call can undo it at its start.
			InvertBitWise16(ref chucksum, ref crcd_buff);
			currentChecksum = (ushort)chucksum;
		}

		protected override bool DriverVerify(object checksum)
		{
			ushort checksumLocal = (ushort)checksum;
			ushort checksumMemory = this.protocol.GetChecksum(this.MemoryMap);
			if (checksumLocal == checksumMemory)
			{
				return true;
			}

			Logger.Log(this, "UPR_VerificationFailed", checksumLocal.ToString("X4"), checksumMemory.ToString("X4"), E_DEBUG_LEVEL.INFO);
			return false;
		}

		protected override byte[] DriverRead(uint startAddress)
		{
			return this.protocol.ReadBlock(startAddress);
		}

		/// <summary>
		/// Reverses the bit order of the low 16 bits of crcd, for example 0x0001 becomes 0x8000.
		/// Any earlier content of crcd_buff is pushed above bit 15 by the 16 shifts and then masked
		/// away, so its prior value does not affect the result.
		/// </summary>
		void InvertBitWise16(ref uint crcd, ref uint crcd_buff)
		{
			int j = 15;
			do
			{
				uint next_bit = crcd & 0x01;
				crcd >>= 1;
				crcd_buff <<= 1;
				crcd_buff |= next_bit;
				--j;
			} while (j >= 0);

			crcd = crcd_buff;
			crcd &= 0xFFFF;
		}

		private DataProtocol.Protocol.ProtocolInterface.IProtocolRenesasM16 protocol;
	}
}
