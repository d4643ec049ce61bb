namespace UpdaterFacade.Model
{
    /// <summary>
    /// Settings of one Renesas RX variant: the device code to select and the clock the baud rate
    /// is derived from.
    /// </summary>
    public class RenesasRXParameter
    {
        public RenesasRXParameter(string deviceCode, float clockFrequency, sbyte systemClockMultiplier, sbyte peripheralClockMultiplier)
        {
            DeviceCode = deviceCode;
            ClockFrequency = clockFrequency;
            SystemClockMultiplier = systemClockMultiplier;
            PeripheralClockMultiplier = peripheralClockMultiplier;
        }

        public string DeviceCode { get; private set; }
        public float ClockFrequency { get; private set; }
        public sbyte SystemClockMultiplier { get; private set; }
        public sbyte PeripheralClockMultiplier { get; private set; }
    }
}
