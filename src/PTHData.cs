namespace HWModules
{
    /*!
    \brief T, P, H, T data structure used in several places 
    */
    public struct PTHData
    {
        /// <summary>
        /// Can pressure and the temperature from the pressure sensor.
        /// </summary>
        public double canPressure;
        public double canP_Temperature;

        /// <summary>
        /// Can humidity and the temperature from the humidity sensor.
        /// </summary>
        public double canHumidity;
        public double canH_Temperature;
    }
}
