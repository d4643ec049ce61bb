using System;
using System.IO;
using System.Linq;
using DataProtocol.Exceptions;

namespace DataProtocol.Updater
{
    /// <summary>
    /// A RAM program that the boot loader takes from the host. The images are the controller
    /// maker's binaries and are not part of the sources: each is read from a file beside the
    /// program.
    /// </summary>
    public class RenesasSH7046RamCode
    {
        public byte[] Code { get; }

        public RenesasSH7046RamCode(byte[] code)
        {
            Code = code;
        }

        internal static byte[] ReadImage(string fileName)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
            if (!File.Exists(path))
            {
                throw new DUAException("RAM code file not found: " + path);
            }
            return File.ReadAllBytes(path);
        }
    }

    /// <summary>
    /// Loads the SH7046 RAM programs from the files MICROKERNEL.bin, MAINKERNEL.bin and
    /// WRITEPROGRAM.bin beside the program.
    /// </summary>
    public static class RenesasSH7046RamCodeFactory
    {
        public static RenesasSH7046RamCode GetRenesasSH7046RamCode(SH7046PRGDATA programData)
        {
            return new RenesasSH7046RamCode(RenesasSH7046RamCode.ReadImage(programData + ".bin"));
        }
    }

    /// <summary>
    /// The Toshiba RAM loader, read from ToshibaRamLoader.bin beside the program: a 4-byte
    /// big-endian storage address, a 2-byte big-endian code size, then the code.
    /// </summary>
    public class ToshibaRamCode
    {
        public const string FileName = "ToshibaRamLoader.bin";

        public byte[] StorageAddress { get; }
        public byte[] CodeSize { get; }
        public byte[] Code { get; }

        public ToshibaRamCode()
        {
            byte[] image = RenesasSH7046RamCode.ReadImage(FileName);
            int size = image.Length < 6 ? -1 : (image[4] << 8) | image[5];
            if (size < 0 || image.Length < 6 + size)
            {
                throw new DUAException("RAM code file is too short: " + FileName);
            }
            StorageAddress = image.Take(4).ToArray();
            CodeSize = image.Skip(4).Take(2).ToArray();
            Code = image.Skip(6).Take(size).ToArray();
        }
    }
}
