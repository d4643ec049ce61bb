/*
 * Tests the DataProtocol building blocks. CLogger turns message keys into text and keeps
 * delivering after its callback throws. Page and MemoryMap handle address ranges, equality,
 * grouping and copies. BlockGenerator and PageGenerator cut address and byte segments into blocks
 * and pages. CSerialPort maps port states and exceptions to E_RESULT values. The serial tests run
 * over EchoPort, which reads back what was written.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DataProtocol;
using DataProtocol.Communication;
using DataProtocol.Exceptions;
using DataProtocol.Parser;
using DataProtocol.Protocol;
using DataProtocol.Updater;
using Xunit;

namespace UpdaterTests
{
    public class LoggerTests
    {
        [Fact]
        public void LoggedKeyComesOutAsItsText()
        {
            var text = new StringBuilder();
            var logger = new CLogger(m => { lock (text) text.Append(m); }, false);
            // A known key is replaced by its text with the argument appended directly, giving
            // "Open Serial PortCOM7". Text that is no key passes through unchanged. Each message
            // is preceded by "\n".
            logger.Log(this, "CSP_OpenSucceed", "COM7");
            logger.Log(this, "not a key");
            // waitForFinish comes before close and before the text is read, so both messages have
            // reached the callback by then.
            logger.waitForFinish();
            logger.close();
            Assert.Equal("\nOpen Serial PortCOM7\nnot a key", text.ToString());
        }

        [Fact]
        public void DeliveryGoesOnAfterTheCallbackThrows()
        {
            var text = new StringBuilder();
            int calls = 0;
            // The callback appends before it throws, and it throws only on its first call, so "a"
            // still shows up in the text.
            var logger = new CLogger(m => { lock (text) text.Append(m); if (calls++ == 0) throw new InvalidOperationException(); }, false);
            logger.Log(this, "a");
            logger.waitForFinish();
            logger.Log(this, "b");
            // waitForFinish runs on a task with a 5 s limit, so a delivery that stopped after the
            // exception fails the test instead of blocking it.
            Assert.True(Task.Run(() => logger.waitForFinish()).Wait(5000), "waitForFinish hangs");
            logger.close();
            Assert.Equal("\na\nb", text.ToString());
        }
    }

    public class PageAndMapTests
    {
        /// <summary>
        /// The range 0x1000..0x10FF is inclusive, which gives 256 bytes, with serial number 0.
        /// </summary>
        static Page NewPage() { return new Page(0x1000, 0x10FF, 0, false, MemoryType.CodeFlash); }

        static string Describe(IEnumerable<Page> pages)
        {
            // Formats each page as hex start-end and serial, for example "1000-1FFF#0".
            return string.Join(",", pages.Select(p => string.Format("{0:X}-{1:X}#{2}", p.Start, p.End, p.SerialNumber)));
        }

        /// <summary>
        /// Arguments come in (address, length) pairs. Each byte is its index plus the pair's
        /// argument position i, so the first segment holds 0,1,2,... and the second segment (i = 2)
        /// starts at 2.
        /// </summary>
        static List<Tuple<uint, List<byte>>> Data(params object[] addressAndLength)
        {
            var data = new List<Tuple<uint, List<byte>>>();
            for (int i = 0; i < addressAndLength.Length; i += 2)
                data.Add(Tuple.Create((uint)(int)addressAndLength[i],
                    Enumerable.Range(0, (int)addressAndLength[i + 1]).Select(b => (byte)(b + i)).ToList()));
            return data;
        }

        [Fact]
        public void WriteFillsBytesAtTheirOffset()
        {
            Page page = NewPage();
            Assert.True(page.IsEmpty());
            // Writing two bytes at 0x10FE fills offsets 254 and 255. The untouched bytes stay
            // 0xFF, so Skip(253) yields 0xFF, 1, 2, and the page stays 256 bytes long.
            page.Write(0x10FE, new List<byte> { 1, 2 });
            Assert.False(page.IsEmpty());
            Assert.Equal(256, page.Data.Count);
            Assert.Equal(new byte[] { 0xFF, 1, 2 }, page.Data.Skip(253));
        }

        [Theory]
        [InlineData(0x0FFF, 1, typeof(Page.AddressOutOfPageException))]
        [InlineData(0x10FF, 2, typeof(Page.DataOutOfPageException))]
        public void WriteOutsideThePageThrowsAndLeavesItUnchanged(int address, int count, Type error)
        {
            Page page = NewPage();
            // 0x0FFF lies below Start, which gives AddressOutOfPageException. Two bytes at 0x10FF
            // run one past the inclusive End, which gives DataOutOfPageException. Either way
            // nothing is written.
            Assert.Throws(error, () => page.Write((uint)address, new List<byte>(new byte[count])));
            Assert.True(page.IsEmpty());
        }

        [Theory]
        [InlineData(0x10FF, 1)]
        [InlineData(0x1100, 0)]
        public void SizeRemainingCountsToTheInclusiveEnd(int address, int expected)
        {
            // The count includes End itself: 0x10FF leaves 1 byte, and 0x1100, one past End,
            // leaves 0 rather than a negative number.
            Assert.Equal(expected, NewPage().SizeRemaining((uint)address));
        }

        [Fact]
        public void PagesAreEqualByRangeSerialAndBytesOnly()
        {
            // b differs from a in its erase flag and memory type, yet the two compare equal. The
            // HashSet lookup shows that their hash codes agree as well.
            Page a = NewPage(), b = new Page(0x1000, 0x10FF, 0, true, MemoryType.DataFlash);
            Assert.True(a == b && !(a != b) && a.Equals(b));
            Assert.Contains(b, new HashSet<Page> { a });
            // Writing 0 over the 0xFF at 0x1000 is enough to make the pages unequal, so equality
            // looks at the bytes.
            b.Write(0x1000, new List<byte> { 0 });
            Assert.True(a != b && !(a == b));
            // The operators accept null on either side without throwing.
            Assert.True(a != null && (Page)null == null);
        }

        [Theory]
        [InlineData(0x1000, 0x2FFF, 0x1000, "1000-1FFF#0,2000-2FFF#1")]
        [InlineData(0x1000, 0x17FF, 0x1000, "1000-17FF#0")]
        public void RangeIsSplitIntoPagesWithAShorterLastOne(int start, int end, int size, string expected)
        {
            // 0x1000..0x2FFF with size 0x1000 splits into two full pages with serials 0 and 1. A
            // range of 0x800 bytes, shorter than the size, gives a single page that ends at the
            // range end.
            Assert.Equal(expected, Describe(new MemoryMap((uint)start, (uint)end, size, false, MemoryType.CodeFlash).GetPages()));
        }

        [Fact]
        public void GetNextHandsOutCopiesInEntryOrderThenNull()
        {
            // The entries are listed out of address order. The pages come back in entry order, not
            // sorted.
            var map = new MemoryMap(new[]
            {
                new MemMapEntry { Start = 0x2000, End = 0x20FF },
                new MemMapEntry { Start = 0x1000, End = 0x10FF }
            });
            Page first = map.GetNext();
            // Writing to the returned page leaves the map's own page empty, so GetNext hands out a
            // copy.
            first.Write(0x2000, new List<byte> { 0 });
            Assert.True(map.GetPages()[0].IsEmpty());
            Assert.Equal("2000-20FF#0,1000-10FF#1", Describe(new[] { first, map.GetNext() }));
            // Once every page has been handed out, GetNext returns null rather than starting over.
            Assert.Null(map.GetNext());
        }

        [Fact]
        public void AdjacentPagesAreGroupedTakingEraseAndTypeFromTheLast()
        {
            // 0x000-0x0FF and 0x100-0x1FF touch, so they merge into one group. 0x300 follows a gap
            // and starts a second group.
            var pages = new List<Page>
            {
                new Page(0x000, 0x0FF, 0, false, MemoryType.DataFlash),
                new Page(0x100, 0x1FF, 1, true, MemoryType.CodeFlash),
                new Page(0x300, 0x3FF, 2, false, MemoryType.OptionSettings)
            };
            // A map with no entries is built only to call its grouping method. The merged group
            // takes Erase true and CodeFlash from its last page, not from its first.
            var groups = new MemoryMap(new MemMapEntry[0]).GetMemoryMapGroups(pages);
            Assert.Equal(new[] { "0-1FF True CodeFlash", "300-3FF False OptionSettings" },
                groups.Select(g => string.Format("{0:X}-{1:X} {2} {3}", g.Start, g.End, g.Erase, g.Type)));
        }

        [Fact]
        public void BlocksSplitEachSegmentAndRestartSerialAtTheNext()
        {
            // 300 bytes at 0x100 in 128-byte blocks give 0x100 (128), 0x180 (128) and 0x200 (300 -
            // 256 = 44) with serials 0, 1, 2. "+" marks a block whose segment goes on. The 10
            // bytes at 0x5000 form a new segment, and its serial restarts at 0.
            var gen = new BlockGenerator(Data(0x100, 300, 0x5000, 10));
            var seen = new List<string>();
            while (gen.HasMoreData)
            {
                // PeekNextAddress must equal the start of the block GetNext returns next.
                uint next = gen.PeekNextAddress();
                Block block = gen.GetNext(128);
                Assert.Equal(next, block.StartAddress);
                seen.Add(string.Format("{0:X}#{1}:{2}{3}", block.StartAddress, block.SerialNumber, block.Data.Length,
                    gen.HasMoreContiguousData ? "+" : ""));
            }
            Assert.Equal(new[] { "100#0:128+", "180#1:128+", "200#2:44", "5000#0:10" }, seen);
        }

        [Fact]
        public void NoSegmentsMeansNoData()
        {
            Assert.False(new BlockGenerator(Data()).HasMoreData);
        }

        [Fact]
        public void PagesAreFilledFromRemappedBlocksAcrossPageEnds()
        {
            // The pages are 0x1000..0x12FF in steps of 0x100. The third argument shifts the data
            // by 0x1000: 0x080 becomes 0x1080, so bytes 0..0x7F fill the upper half of page 0 and
            // bytes 0x80..0xFF spill into the start of page 1.
            var map = new MemoryMap(0x1000, 0x12FF, 0x100, false, MemoryType.CodeFlash);
            var gen = new PageGenerator(Data(0x080, 0x100, 0x190, 2), map, 0x1000);
            List<byte> p0 = gen.GetNext().Data, p1 = gen.GetNext().Data;
            Assert.Equal(Enumerable.Range(0, 0x80).Select(b => (byte)b), p0.Skip(0x80));
            Assert.Equal(Enumerable.Range(0x80, 0x80).Select(b => (byte)b), p1.Take(0x80));
            // The second segment's bytes 2, 3 move from 0x190 to 0x1190, offset 0x90 in page 1,
            // with 0xFF left on both sides.
            Assert.Equal(new byte[] { 0xFF, 2, 3, 0xFF }, p1.Skip(0x8F).Take(4));
            // The third page gets no data but is still returned, empty; null follows it.
            Assert.True(gen.GetNext().IsEmpty());
            Assert.Null(gen.GetNext());
        }

        [Fact]
        public void EmptyPagesAreSkippedOnRequest()
        {
            var map = new MemoryMap(0x1000, 0x12FF, 0x100, false, MemoryType.CodeFlash);
            // With true, the empty pages at 0x1000 and 0x1100 are passed over, so the one byte at
            // 0x1200 makes that page the first one returned.
            var gen = new PageGenerator(Data(0x1200, 1), map);
            Assert.Equal(0x1200u, gen.GetNext(true).Start);
            Assert.Null(gen.GetNext(true));
        }

        [Theory]
        [InlineData(0x10F0, 0x20)]
        [InlineData(0x13F0, 0x20)]
        public void DataOutsideTheMapIsRejectedUpFront(int address, int length)
        {
            // The map leaves 0x1100..0x11FF uncovered and ends at 0x13FF. 0x10F0 + 0x20 runs into
            // the gap and 0x13F0 + 0x20 runs past the end. Both are rejected when the generator is
            // built, before any page is produced.
            var map = new MemoryMap(new[]
            {
                new MemMapEntry { Start = 0x1000, End = 0x10FF },
                new MemMapEntry { Start = 0x1200, End = 0x12FF },
                new MemMapEntry { Start = 0x1300, End = 0x13FF }
            });
            Assert.Throws<AddressNotInRangeException>(() => new PageGenerator(Data(address, length), map));
        }
    }

    public class SerialPortTests : IDisposable
    {
        /// <summary>A line that echoes what is written; -1 entries stand for failed reads.</summary>
        class EchoPort : ISerialPort
        {
            /// <summary>
            /// Write appends to this queue and ReadByte takes from its front. BytesToRead is its
            /// length.
            /// </summary>
            public readonly Queue<int> Line = new Queue<int>();
            public Exception WriteError, OpenError;
            public bool Opens = true;
            public string PortName { get; set; }
            public int BaudRate { get; set; }
            public Parity Parity { get; set; }
            public int DataBits { get; set; }
            public StopBits StopBits { get; set; }
            public Handshake Handshake { get; set; }
            public int ReadTimeout { get; set; }
            public int WriteTimeout { get; set; }
            public bool IsOpen { get; set; }
            public int BytesToRead { get { return Line.Count; } }
            public CSerialPortSettings Settings { get; set; }
            /// <summary>
            /// IsOpen is set from Opens before OpenError is thrown, so an Open that throws can
            /// still leave the port open.
            /// </summary>
            public void Open() { IsOpen = Opens; if (OpenError != null) throw OpenError; }
            public void Close() { IsOpen = false; }
            /// <summary>
            /// This Read overload throws, so only ReadByte can serve reads from this port.
            /// </summary>
            public int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }

            public int ReadByte()
            {
                // An empty line throws TimeoutException, the exception SerialPort.ReadByte throws
                // when its read timeout passes.
                if (Line.Count == 0) throw new TimeoutException();
                return Line.Dequeue();
            }

            public void Write(byte[] buffer, int offset, int count)
            {
                if (WriteError != null) throw WriteError;
                // Only the count bytes starting at offset reach the line.
                foreach (byte b in buffer.Skip(offset).Take(count)) Line.Enqueue(b);
            }
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own logger, EchoPort
        /// and CSerialPort. Dispose closes the logger afterwards.
        /// </summary>
        readonly CLogger logger = new CLogger(m => { }, false);
        readonly EchoPort port = new EchoPort();
        readonly CSerialPort serial;

        public SerialPortTests()
        {
            serial = new CSerialPort("COM1", logger, port);
        }

        public void Dispose() { logger.close(); }

        [Fact]
        public void WrittenBytesAreReadBack()
        {
            Assert.Equal(E_RESULT.OK, serial.Open());
            // Offset 1 with count 3 sends bytes 2, 3, 4, which come back in that order.
            Assert.Equal(E_RESULT.OK, serial.Write(new byte[] { 1, 2, 3, 4 }, 1, 3));
            var rx = new byte[3];
            Assert.Equal(E_RESULT.OK, serial.Read(rx));
            Assert.Equal(new byte[] { 2, 3, 4 }, rx);
        }

        [Fact]
        public void HelperWritesTheGivenSpan()
        {
            port.IsOpen = true;
            // Offset 1 with count 2 sends 2, 3. The second call gives no count and sends
            // everything from offset 2, that is 7.
            CProtocolHelper.WriteBytes(serial, new byte[] { 1, 2, 3, 4 }, 1, 2);
            CProtocolHelper.WriteBytes(serial, new byte[] { 5, 6, 7 }, 2);
            Assert.Equal(new int[] { 2, 3, 7 }, port.Line);
        }

        [Theory]
        [InlineData(2, true, false)]
        [InlineData(0, false, false)]
        [InlineData(0, true, true)]
        public void FailedWriteReturnsFalse(int offset, bool open, bool timesOut)
        {
            // The rows are: offset 2 plus count 3 overruns the 4-byte buffer; the port is closed;
            // the port's write throws TimeoutException. Each gives FALSE, and the empty line shows
            // nothing went out.
            port.IsOpen = open;
            if (timesOut) port.WriteError = new TimeoutException();
            Assert.Equal(E_RESULT.FALSE, serial.Write(new byte[4], offset, 3));
            Assert.Empty(port.Line);
        }

        [Theory]
        [InlineData(10, E_RESULT.OK)]
        [InlineData(11, E_RESULT.FALSE)]
        public void ReadToleratesTenFailedReadsInAll(int failures, E_RESULT expected)
        {
            port.IsOpen = true;
            // The queue holds five failed reads, then 7, then failures - 5 more failed reads, then
            // 8. Reading 2 bytes therefore meets the failures both before and between the bytes.
            // 10 in total still succeeds and 11 fails, so the limit covers the whole read, not
            // each byte.
            foreach (int b in Enumerable.Repeat(-1, 5).Concat(new[] { 7 }).Concat(Enumerable.Repeat(-1, failures - 5)).Concat(new[] { 8 }))
                port.Line.Enqueue(b);
            Assert.Equal(expected, serial.Read(new byte[2]));
        }

        [Theory]
        [InlineData(true, true, E_RESULT.TIMEOUT)]
        [InlineData(true, false, E_RESULT.FALSE)]
        [InlineData(false, true, E_RESULT.FALSE)]
        public void ReadWithoutAnswerOrOnAClosedPortFails(bool open, bool suppressLog, E_RESULT expected)
        {
            // Open with nothing to read gives TIMEOUT only when logging is suppressed, and FALSE
            // otherwise. A closed port gives FALSE even though a byte is waiting.
            port.IsOpen = open;
            if (!open) port.Line.Enqueue(1);
            serial.SuppressLogMessage = suppressLog;
            Assert.Equal(expected, serial.Read(new byte[1]));
        }

        [Theory]
        [InlineData(typeof(System.IO.IOException), true, E_RESULT.OK)]
        [InlineData(typeof(UnauthorizedAccessException), true, E_RESULT.FALSE)]
        [InlineData(null, false, E_RESULT.FALSE)]
        public void OpenIsJudgedByThePortState(Type error, bool opens, E_RESULT expected)
        {
            // IOException with the port open gives OK. UnauthorizedAccessException with the port
            // open gives FALSE. No exception with the port still closed gives FALSE.
            port.Opens = opens;
            if (error != null) port.OpenError = (Exception)Activator.CreateInstance(error);
            Assert.Equal(expected, serial.Open());
        }
    }
}
