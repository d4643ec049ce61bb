using DataProtocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;
using System.Linq.Expressions;
using System.Collections.ObjectModel;



namespace UpdaterFacade.Parser
{
  public class CParseMotorola : IParser
  {
    /// <summary>
    /// S7, S8 and S9 end the file; S1, S2 and S3 carry data with 2, 3 and 4 address bytes, which is
    /// nRecType + 1.
    /// </summary>
    static readonly ReadOnlyCollection<int> END_OF_FILE_TYPE = new ReadOnlyCollection<int>(new List<int>() { 7, 8, 9 });
    static readonly ReadOnlyCollection<int> DATA_TYPE        = new ReadOnlyCollection<int>(new List<int>() { 1, 2, 3 });

    private E_RESULT checkMotString(string motString)
    {
      // Check if record has a standard format otherwise return error-message
      if (!motString.StartsWith("S"))
      {
        return E_RESULT.NO_MOTOROLA_FORMAT;
      } // if

      return E_RESULT.OK;
    } // method

    private E_RESULT getRecType(string srecLine, out int nRecType)
    {
      
      // Only the single character after 'S' is read, so the line must have at least two characters
      // or the index throws.
      nRecType = 0;

      // Get the S-Record type accrding to the standard. Otherwise return error-message
      if (int.TryParse(srecLine[1].ToString(), out nRecType))
      {
        return E_RESULT.OK;
      } // if

      return E_RESULT.SREC_PARSE_ERROR;
    } // methode

    private E_RESULT getDataLength(string srecLine, int nRecType, out int dataLength)
    {
      dataLength = 0;
      byte bDataLength = 0xFF;

      // Parse the length of the Data-section from the S-Record
      bDataLength = Convert.ToByte(srecLine.Substring(2, 2), 16);

      // The count byte covers address, data and checksum; for S1 with count 0x13, 19 - 2 - 1 gives
      // 16 data bytes.
      dataLength = bDataLength - (nRecType + 1) - 1;

      return E_RESULT.OK;
    } // method

    private E_RESULT getAddress(string srecLine, int nRecType, out uint nAddress)
    {
      nAddress = 0;
      // Array filled with 0xFF
      byte[] bAddress = Enumerable.Repeat((byte)0xff, nRecType + 1).ToArray();

      // Get the memory addresse from the S-Record
      for (int i = 0; i < (nRecType + 1); i++)
      {
        // Address bytes start at character 4, after "Sn" and the two count characters, and are
        // read big-endian.
        bAddress[i] = Convert.ToByte(srecLine.Substring((i * 2) + 4, 2), 16);
        nAddress = (nAddress * 256) + bAddress[i];
      }

      return E_RESULT.OK;
    } // method

    private E_RESULT lineToBytes(string srecLine, int nRecType, int dataLength, out byte[] byteLine)
    {
      
      byteLine = new byte[] { };

      // Checks the length of the S-Record
      if ((4 + ((nRecType + 1 + dataLength + 1) * 2)) != srecLine.Length)
      {
        return E_RESULT.FALSE;
      } // if

      // Count, address, data and checksum bytes add up to 0xFF
      byte bSum = 0;
      for (int i = 2; i < srecLine.Length; i += 2)
      {
        bSum += Convert.ToByte(srecLine.Substring(i, 2), 16);
      } // for
      if (bSum != 0xFF)
      {
        return E_RESULT.INCORRECT_CHECKSUM;
      } // if

      // Array filled with 0xFF
      byteLine = Enumerable.Repeat((byte)0xff, dataLength).ToArray();

      // Get content of the S-Record
      for (int i = 0; i < dataLength; i++)
      {
        byteLine[i] = Convert.ToByte(srecLine.Substring((i * 2) + 4 + ((nRecType + 1)*2), 2), 16);
      } // for

      return E_RESULT.OK;
    } // method


    public E_RESULT Parse(string _input, out CParsedData ParsedData) {
      E_RESULT eRetVal = E_RESULT.OK;
      List<Tuple<uint, List<byte>>> dataList = new List<Tuple<uint, List<byte>>>();

      // Check the input-message
      _input = _input.Trim().ToUpper();
      // Line breaks and spaces are stripped, so records run together and are split again at each
      // 'S' below.
      _input = Regex.Replace(_input, @"[\n ]", string.Empty);
      _input = Regex.Replace(_input, @"[\r ]", string.Empty);

      // Check if Motorola-Format
      eRetVal = checkMotString(_input);
      if (eRetVal != E_RESULT.OK)
      {
        ParsedData = new CParsedData(dataList);
        return eRetVal;
      } // if

      // The lookahead keeps the 'S' on each record; Skip(1) drops the empty piece in front of the
      // first 'S'.
      string[] SRecLines = Regex.Split(_input, "(?=S)").Skip(1).ToArray();

      // A record with a character that is not hex, or too short for its fields, is a parse
      // error like any other failing record.
      try
      {
        // Parse each line of the Motorola-File
        for (int i = 0; i < SRecLines.Length; i++)
        {

          int nRecType;
          uint nAddress;
          int nDataLength = 0;
          byte[] dataBytes;

          // Check the type of the Data-line
          eRetVal = getRecType(SRecLines[i], out nRecType);

          if (eRetVal == E_RESULT.OK)
          {
            // Look if it is the Header, a Data-line or the EOF-line
            if (DATA_TYPE.Contains(nRecType))
            {
              // Get the memory address
              eRetVal = getAddress(SRecLines[i], nRecType, out nAddress);

              // Get the length of the raw data
              if (eRetVal == E_RESULT.OK)
              {
                eRetVal = getDataLength(SRecLines[i], nRecType, out nDataLength);
              }

              // Parse the data of the S-Record
              if (eRetVal == E_RESULT.OK)
              {
                eRetVal = lineToBytes(SRecLines[i], nRecType, nDataLength, out dataBytes);
                if (eRetVal == E_RESULT.OK)
                {
                  // A record that starts exactly where the previous block ends is appended to that
                  // block, so contiguous records form one block.
                  if(dataList.Count != 0 && nAddress == dataList.Last().Item1 + dataList.Last().Item2.Count)
                    dataList.Last().Item2.AddRange(dataBytes);
                  else 
                    dataList.Add(new Tuple<uint, List<byte>>(nAddress, dataBytes.ToList()));
                }
              }
            }
            else if (END_OF_FILE_TYPE.Contains(nRecType))
            {
              // An end record stops parsing at once; anything after it is ignored and the result is
              // OK even with no data.
              ParsedData = new CParsedData(dataList);
              return E_RESULT.OK;
            } // if .. else if
          } // if
            // Error message
          if (eRetVal != E_RESULT.OK)
          {
            // The first failing record stops parsing and that error is returned with the blocks
            // collected so far.
            break;
          }
        } // for
      }
      catch (Exception e) when (e is FormatException || e is ArgumentOutOfRangeException || e is IndexOutOfRangeException)
      {
        eRetVal = E_RESULT.SREC_PARSE_ERROR;
      }

      // Return a message that data-files are empty
      if (eRetVal == E_RESULT.OK && dataList.Count == 0)
      {
        // Reaching the end without an end record and without any data counts as failure.
        eRetVal = E_RESULT.FALSE;
      } // if

      ParsedData = new CParsedData(dataList);
      return eRetVal;
    } // method

  } // class

} // namespace
