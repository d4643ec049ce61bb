/*
 * Turns a comma-separated list of "address value" entries into one single-byte record per entry.
 * Each record is keyed by an address built from the three characters of the address field, and the
 * records come back sorted by that address.
 */
using DataProtocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Data;
using System.Linq.Expressions;



namespace UpdaterFacade.Parser
{
  public class CParseEEPROMExcell : IParser
  {
    public E_RESULT Parse(string _input, out CParsedData ParsedData){
      E_RESULT eRetVal = E_RESULT.OK;
      List<Tuple<uint, List<byte>>> dataList = new List<Tuple<uint, List<byte>>>();

      if (_input != null)
      {
        foreach (var line in _input.Split(','))
        {
          List<string> elements = new List<string>();
          elements = line.Split(' ').ToList();

          if (elements[0] != "")
          {
              // A first field that is not exactly three characters ends parsing with FALSE,
              // returning the records collected so far.
              if(elements[0].Length != 3) { ParsedData = new CParsedData(dataList); return E_RESULT.FALSE; }
              // Entries whose value holds < or > are skipped, a value longer than two characters
              // fails, and "--" means no data and is skipped.
              if(!(elements[1].Contains("<") || elements[1].Contains(">"))) {
                  if (elements[1].Length > 2) { ParsedData = new CParsedData(dataList); return E_RESULT.FALSE; }
                  if (elements[1] != "--")
                  { 
                    char[] charAdress = elements[0].ToCharArray();
                    List<byte> adress = new List<byte>();
                    List<byte> data = new List<byte>();
                    int b = 0;
                    uint dataAdress;

                    //ASCII value conversion
                    foreach (char a in charAdress)
                    {
                      adress.Add(Convert.ToByte(charAdress[b]));
                      b++;
                    }

                    data.Add(Convert.ToByte(elements[1],16));

                    // Combine the three ASCII values into the address
                    dataAdress = ((uint)adress[0] << 16) + ((uint)adress[1] << 8) + ((uint)adress[2]);
                    // The character codes form a big-endian 24-bit address, so "1A0" gives
                    // (0x31<<16)+(0x41<<8)+0x30 = 0x314130; each entry stays its own one-byte
                    // record.
                    dataList.Add(new Tuple<uint, List<byte>>(dataAdress, new byte[] { data[0] }.ToList()));
                  }
              }
          }
        }
      }
      // Sorting lets entries come in any order; OrderBy is stable, so duplicate addresses stay as
      // separate records in input order.
      dataList = dataList.OrderBy(t => t.Item1).ToList();

      if (dataList.Count == 0)
      {
        eRetVal = E_RESULT.FALSE;
      } // if

      ParsedData = new CParsedData(dataList);
      return eRetVal;
    } // method

  } // class

} // namespace
