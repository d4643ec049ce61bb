using DataProtocol;
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Linq.Expressions;


namespace UpdaterFacade.Parser
{
  public class CParseFlash : IParser
  {
    public E_RESULT Parse(string _input, out CParsedData parsedData) {
      E_RESULT eRetVal = E_RESULT.OK;

      List<Tuple<uint, List<byte>>> dataList = new List<Tuple<uint, List<byte>>>();

      if (_input != null)
      {
        // Each line is "AAAA DD": a 4-digit hex address, a separator at index 4, and a data byte
        // at 5-6.
        string[] lines = _input.Split("\n".ToCharArray());

        // Start and End-Address
        uint nStartAddress = 0;
        uint nEndAddress = 0;
        uint nAddressOffset = 0;

        // Parse each line of the Hex-File
        List<byte> dataBytes = new List<byte>();
        foreach (var line in lines)
        {
          if (string.IsNullOrWhiteSpace(line))
          {
            // The first blank line ends the input; lines after it are ignored.
            break;
          }

          uint addressValue = uint.Parse(line.Substring(0, 4), System.Globalization.NumberStyles.HexNumber);

          // newAddrHex is the address's position within a 4-byte group and addrVal32 adjusts the
          // address by that position and the current block offset; a block stays open only while
          // both match the running start and count.
          uint newAddrHex = addressValue % 4;
          uint addrVal32 = addressValue - (newAddrHex - nAddressOffset);
          // Sets the start of the very first block.
          if (dataList.Count == 0 && dataBytes.Count == 0)
          {
            nStartAddress = (addrVal32 + newAddrHex) - nAddressOffset;
            nAddressOffset = newAddrHex;
          }

          // Check that all pages are filled
          if (((nStartAddress - nAddressOffset) != addrVal32) ||
            (nEndAddress + nAddressOffset) != newAddrHex)
          {

            // Add first page as a HexRecord
            dataList.Add(new Tuple<uint, List<byte>> (nStartAddress, new List<byte>(dataBytes)));
            
            // Clear the data-array
            dataBytes = new List<byte>();

            // Calculate start address for next package
            nStartAddress = (addrVal32 + newAddrHex) - nAddressOffset;
            nEndAddress = 0;
            nAddressOffset = newAddrHex;
          }

          dataBytes.Add(Convert.ToByte(line.Substring(5, 2), 16));
          nEndAddress += 1;
        } // foreach

        // Save the last page
        if (dataBytes.Count > 0)
        {
          // Add last page as a HexRecord
          dataList.Add(new Tuple<uint, List<byte>>(nStartAddress, new List<byte>(dataBytes)));
        }
      }// if != null

      if (dataList.Count == 0)
      {
        // No data at all gives a flash-specific error instead of FALSE.
        eRetVal = E_RESULT.FLASH_PARSE_ERROR;
      } // if

     parsedData = new CParsedData(dataList);
     return eRetVal;
    } // method

  } // class

} // namespace
