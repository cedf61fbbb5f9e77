/*
 * Holds two COM-visible printer settings, defaulting Width to 40.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;

namespace ApexSerialEcr
{
    [Guid("CD9C6C51-FFB6-46EB-B881-2F003F46924F")]
    [ComVisible(true)]
    public class PrinterConfig
    {
        public PrinterConfig()
        {
            this.printPosReceipt = 0;
            this.Width = 40;
        }

        public int Width { get; set; }
        /// <summary>
        /// This is an int, not a bool, and a new instance holds 0.
        /// </summary>
        public int printPosReceipt { get; set; }
    }
}
