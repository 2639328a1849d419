// Stand-in for the NETMF core library Microsoft.SPOT (Debug, EventArgs), which exists only on the board.
using System;

namespace Microsoft.SPOT
{
    /// <summary>NETMF's debug channel: here it is standard error.</summary>
    public static class Debug
    {
        public static void Print(string text)
        {
            System.Console.Error.WriteLine(text);
        }
    }

    /// <summary>NETMF's own EventArgs, used by the UART event handlers.</summary>
    public class EventArgs
    {
        public static readonly EventArgs Empty = new EventArgs();
    }
}
