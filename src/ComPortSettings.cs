/*
 * Holds serial port settings exposed to COM under a fixed Guid. The parameterless constructor
 * gives every property a default: empty port name, 115200 baud, no parity, 8 data bits, one stop
 * bit and no handshake.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;

namespace ApexSerialEcr
{
    [Guid("9624D785-80AD-49BF-883D-2321855CC207")]
    [ComVisible(true)]
    public class ComPortSettings
    {
        public ComPortSettings()
        {
            this.ComPortName = "";
            this.BaudRate = 115200;

            // default parity 
            this.Parity = ComParity.None;

            // default data bits
            this.DataBits = 8;

            //default stop bits
            this.StopBits = ComStopBits.One;

            this.Handshake = ComHandshake.None;
        }

        public string ComPortName { get; set; }

        public int BaudRate { get; set; }

        public enum ComParity
        { None, Odd, Even, Mark, Space }
        public ComParity Parity { get; set; }

        public int DataBits { get; set; }

        /// <summary>
        /// The members take the values 0 to 3 in order, so a field left at default(ComStopBits)
        /// reads as None; the constructor sets One explicitly.
        /// </summary>
        public enum ComStopBits : int
        { None, One, Two, OnePointFive }
        public ComStopBits StopBits { get; set; }

        /// <summary>
        /// The members take the values 0 to 3 in the order listed, starting from None.
        /// </summary>
        public enum ComHandshake : int
        { None, XOnXOff, RequestToSend, RequestToSendXOnXOff }
        public ComHandshake Handshake { get; set; }
    }
}
