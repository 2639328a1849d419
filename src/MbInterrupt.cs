namespace HWModules
{
    /*!
    \brief Mother board interrupt IDs - these serve as the index into array of motherboardevents, so start at 0 and count sequentially
    */
    public enum MbInterrupt
    {
        /// <summary>
        /// Values start at 0 and run without gaps because they are used as array indexes; insert
        /// new entries only in order.
        /// </summary>
        CH07IRQ,
        CH08IRQ,
        CH09IRQ,
        CH10IRQ,
        CH11IRQ,
        CH12IRQ,
    }
}
