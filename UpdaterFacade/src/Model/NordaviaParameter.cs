namespace UpdaterFacade.Model
{
    /// <summary>
    /// How a RAM-monitor updater talks to its unit: the command that suspends the unit's software,
    /// the address scaling and the read command. The defaults are the A command based indoor
    /// EEPROM: long A command, addresses as they are, one byte per read.
    /// </summary>
    public class NordaviaParameter
    {
        public NordaviaParameter()
        {
            SuspendSW = SuspendSWVariant.LongACommand;
            AddressModifier = AddressModifierVariant.AddrMultBy1;
            ReadCommand = ReadCommandVariant.Read1Byte;
        }

        public SuspendSWVariant SuspendSW { get; set; }
        public AddressModifierVariant AddressModifier { get; set; }
        public ReadCommandVariant ReadCommand { get; set; }
    }
}
