/*
 * Contract for a data source that returns its content as a string, optionally for a parser type,
 * and writes uint-keyed byte or object rows to a named sheet, or a MapInfo list.
 */
using DataProtocol;
using System;
using System.Collections.Generic;
using UpdaterFacade.Database;

namespace UpdaterFacade.Resource
{
    public interface IResource
    {
        E_RESULT GetData(out String _FileContent);

        E_RESULT GetData(out String _FileContent, EParserType parsertype);
        E_RESULT WriteData(List<Tuple<uint, List<byte>>> data, string sheetName);
        E_RESULT WriteData(List<Tuple<uint, List<object>>> data, string sheetName);
        E_RESULT WriteMap(List<MapInfo> list);
    }
}
