/*
 * Contract that supplies parser pages, either as a list or one at a time, and groups a page list
 * into MemMapEntry items.
 */
using System.Collections.Generic;


namespace DataProtocol.Updater
{
    public interface IMemoryMap
    {
        List<DataProtocol.Parser.Page> GetPages();
        DataProtocol.Parser.Page GetNext();
        List<MemMapEntry> GetMemoryMapGroups(List<DataProtocol.Parser.Page> mem);
    }
}
