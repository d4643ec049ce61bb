namespace UpdaterFacade
{
    /// <summary>
    /// One backed-up byte: its address in the new image, the value read from the unit, and the
    /// mask of the bits that keep that value.
    /// </summary>
    public class SettingNode
    {
        public SettingNode(uint address, byte settingValue, byte bitmask)
        {
            Address = address;
            SettingValue = settingValue;
            Bitmask = bitmask;
        }

        public uint Address { get; private set; }
        public byte SettingValue { get; private set; }
        public byte Bitmask { get; private set; }
    }
}
