using DataProtocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;
using System.Linq.Expressions;


namespace UpdaterFacade.Parser
{
  public class CParseEEPROM : IParser
  {
    EParserType parserType;
    public CParseEEPROM(EParserType parserType) {
      this.parserType = parserType;
    }
    private E_RESULT getAddress(List<string> elements, out uint nLineAddress)
    {
      nLineAddress = 0;
      // Array filled with 0xFF
      byte[] address = Enumerable.Repeat((byte)0xff, 2).ToArray();

      // Get address from the Eeprom-file
      for (int i = 0; i < 2; i++)
      {
        // The first field is a 4-digit hex address read big-endian into 16 bits.
        address[i] = Convert.ToByte(elements[0].Substring(i * 2, 2), 16);
        nLineAddress = (nLineAddress * 256) + address[i];
      } // for

      return E_RESULT.OK;
    } // method

    public E_RESULT Parse(string _input, out CParsedData parsedData) {
      E_RESULT eRetVal = E_RESULT.OK;
      List<Tuple<uint, List<byte>>> dataList = new List<Tuple<uint, List<byte>>>();
      uint nAddress;
      uint nLineAddress;

      if (_input != null)
      {
      // Check the input-message
      _input = _input.Trim().ToUpper();
      _input = Regex.Replace(_input, @"[\n ]", string.Empty);
      // NUL characters are removed as well.
      _input = Regex.Replace(_input, @"[\0 ]", string.Empty);
      _input = Regex.Replace(_input, @"[\r ]", string.Empty);

      // Each section between the start and end markers is parsed independently, with dashes next
      // to the markers trimmed.
      Regex regex = new Regex(@"\[STARTOFDATA\]-*(?<dataString>.*?)-*\[ENDOFDATA\]");
      foreach (Match m in regex.Matches(_input))
      { 
        string dataString = m.Groups["dataString"].Value;
        if(dataString.Length==0) continue;
        // Splits in front of every 4-character word followed by a comma, so each piece begins with
        // its line address.
        string[] rawdata = Regex.Split(dataString, @"(?=\w{4}\,)").Skip(1).ToArray();
       
      
      // Start and End-Address
      nAddress = 0;
      uint nDataStart = 0;
      List<byte> dataBytes = new List<byte>();

      // Parse each line of the Eeprom-File
      for (int i = 0; i < rawdata.Length; i++)
      {
        // Filter the line constens adress, data
        List<string> elements = rawdata[i].Split(new char[] { ',' }).ToList();

        getAddress(elements, out nLineAddress);

        // For DUI, lines of at least 16 fields lose the fields at positions 8 and 16 (the second
        // RemoveAt counts after the first shift), and the address is shrunk by 2 per 16; e.g. 0x20
        // becomes 0x1C.
        if(elements.Count >= 16 && parserType == EParserType.DUI) {
          elements.RemoveAt(8);
          elements.RemoveAt(15);
          nLineAddress -= 2 * (nLineAddress / 16);
        }

        // Check that all pages are filled
        if (nLineAddress != nAddress)
        {

          // First page isn't a complete page --> Point added
          if (dataBytes.Count != 0)
          {
            dataList.Add(new Tuple<uint, List<byte>>(nDataStart, dataBytes.ToList()));
          }

          // Clear the data-array
          dataBytes.Clear();
          nDataStart = nLineAddress;

          // Prepare the following address
          nAddress = nLineAddress;
        } // if

        string[] dataFields = elements.Skip(1).ToArray();
        for (int j = 0; j < dataFields.Length; j++)
        {
          // "--" or an empty field marks a gap: the current block ends and the next begins after
          // this address.
          if (dataFields[j].Equals("--") || dataFields[j].Equals(""))
          {
            // First page isn't a complete page --> Point added
            if (dataBytes.Count != 0)
            {
              dataList.Add(new Tuple<uint, List<byte>>(nDataStart, dataBytes.ToList()));
            }
            // Clear the data-array
            dataBytes.Clear();
            nDataStart = nAddress + 1;
          }
          else
          {
            dataBytes.Add(Convert.ToByte(dataFields[j], 16));
          }
          // Prepare the next address
          nAddress += 1;
        } // for
      } // for

      // Last page isn't a complete page --> Point added
      if (dataBytes.Count != 0)
      {
          dataList.Add(new Tuple<uint, List<byte>>(nDataStart, dataBytes.ToList()));
      } // if
      }
      } // if != null

      // Return a message that data-files are empty
      if (dataList.Count == 0) {
        eRetVal = E_RESULT.FALSE;
      } // if

      parsedData = new CParsedData(dataList);
      return eRetVal;
    } // method

  } // class

} // namespace
