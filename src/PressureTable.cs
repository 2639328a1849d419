using System;
using Microsoft.SPOT;

namespace HWModules
{
    /*!
    \brief Pressure versus time table structure
    */
    [Serializable]
    public struct PressureTable
    {
        /// <summary>
        /// One row of the pressure versus time table; Serializable so the table can be stored.
        /// </summary>
        public float pressure;  // pressure target
        public float PV;        // park depth in m
        public byte sampleList; // sample engineering list 
        /// <summary>
        /// How long the float stays at this entry.
        /// </summary>
        public TimeSpan parkTime; // park time
    }
}
