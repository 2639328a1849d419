namespace SWModules
{
    /// <summary>
    /// Instrument lists for a sample point: bit n selects SciLogger.Instrument n.
    /// </summary>
    public static class PTHSampleDaqList
    {
        /// <summary>
        /// All six instruments: Ctd, Optode, Ph, NO3, Flbb and Radiometer.
        /// </summary>
        public const byte ALL = 0x3F;
    }
}
