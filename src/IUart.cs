/*
 * Declares the serial port contract: counts of pending bytes, buffer and single-byte reads and
 * writes, open and close, and events for received data and errors.
 */
using System;
using Microsoft.SPOT;

namespace HWModules
{
    /*!
    \brief The IUART interface
    */
    internal interface IUart
    {
        int BytesToRead { get; }

        int BytesToWrite { get; }

        void Write(byte[] buffer, int offset, int count);

        void WriteByte(byte value);

        int Read(byte[] buffer, int offset, int count);

        byte ReadByte();

        bool Open();

        void Close();

        event UartDataReceivedEventHandler DataReceived;

        /// <summary>
        /// Errors are reported through the same delegate type as received data, so one handler
        /// signature serves both events.
        /// </summary>
        event UartDataReceivedEventHandler ErrorReceived;
    }

    /*!
    \brief The UART data received event handler delegate 
    */
    public delegate void UartDataReceivedEventHandler(object sender, Microsoft.SPOT.EventArgs e);
}
