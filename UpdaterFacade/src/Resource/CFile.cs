/*
 * Gives plain text files the read side of the resource interface. The constructor keeps the path
 * only if the file exists at that moment, and GetData joins all its lines into one string with no
 * separators. The write and map members throw NotSupportedException.
 */
using DataProtocol;
using UpdaterFacade.Database;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UpdaterFacade.Resource {
    /// <summary>
    /// CFile reading all lines of a text file into one string.
    /// </summary>
    public class CFile : IResource
    {
        /// <summary>
        /// Null when the file was missing at construction; GetData then reports NO_SUCH_FILE even
        /// if the file appears later.
        /// </summary>
        private string filename;

        public CFile(string _filename)
        {
            filename = null;
            if (File.Exists(_filename))
            {
                filename = _filename;
            }
        }

        #region component IResource implementation
        /// <summary>
        /// The parser type is ignored, so both overloads return the same text.
        /// </summary>
        public E_RESULT GetData(out string _FileContent, EParserType parsertype)
        {
            return GetData(out _FileContent);
        }

        public E_RESULT GetData(out string _FileContent)
        {
            E_RESULT retValue = E_RESULT.OK;
            _FileContent = "";
            if (filename == null)
            {
                retValue = E_RESULT.NO_SUCH_FILE;
            }
            else
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // Line breaks are dropped, so "a\nb" reads as "ab". Read errors, such as the file
                // being deleted after construction, come out as exceptions, not as a result code.
                foreach (string line in File.ReadAllLines(filename))
                {
                    sb.Append(line);
                }

                _FileContent = sb.ToString();
            }

            return retValue;
        }

        /// <summary>
        /// Writing is not supported; each write member throws.
        /// </summary>
        public E_RESULT WriteData(List<Tuple<uint, List<byte>>> data, string softwareID)
        {
            throw new NotSupportedException();
        }

        public E_RESULT WriteData(List<Tuple<uint, List<object>>> data, string sheetName)
        {
            throw new NotSupportedException();
        }

        public E_RESULT WriteMap(List<MapInfo> list)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
