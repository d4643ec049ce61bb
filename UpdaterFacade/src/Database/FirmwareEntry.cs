/*
 * Holds one firmware record, with its software ID, name, data string and procedure key, all set by
 * the constructor and left writable.
 */
namespace UpdaterFacade.Database
{
    public class FirmwareEntry
    {
        public string data { get; set; }
        public string name { get; set; }
        public string softwareID { get; set; }
        public int procedureKey { get; set; }
        public FirmwareEntry(string _softwareID,string _name, string _data, int _procedureKey)
        {
            this.softwareID= _softwareID;
            this.name = _name;
            this.data = _data;
            this.procedureKey= _procedureKey;
        }
    }
}
