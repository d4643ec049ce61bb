namespace UpdaterFacade.Model
{
    /// <summary>
    /// Clock settings of the Renesas RX66T: input frequency and the system and peripheral clock
    /// multipliers.
    /// </summary>
    public class RenesasRX66TParameter
    {
        public RenesasRX66TParameter(float inputFrequency, float systemClockMultiplier, float peripheralClockMultiplier)
        {
            InputFrequency = inputFrequency;
            SystemClockMultiplier = systemClockMultiplier;
            PeripheralClockMultiplier = peripheralClockMultiplier;
        }

        public float InputFrequency { get; private set; }
        public float SystemClockMultiplier { get; private set; }
        public float PeripheralClockMultiplier { get; private set; }
    }
}
