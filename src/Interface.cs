/*
 * Drives a payment terminal over a serial port by exchanging JSON requests and responses wrapped
 * in binary frames. Each public transaction method opens the port, calls a matching private
 * perform method, and closes the port again; the perform method checks configuration and input,
 * can first run a start-session exchange, serializes a request object and hands the text to Send.
 * Send frames and writes the bytes, waits for a one-byte acknowledgement, collects response
 * frames, passes mirroring messages to a callback, and acknowledges the final response, returning
 * the raw frame as hex text that the perform method strips and deserializes. Shared state is the
 * SerialPort object (rebuilt on every open, set to null on every close), the accumulated lastError
 * text, the configuration objects and the callbacks. Callers construct with settings, set
 * callbacks, then call operations; every call blocks the calling thread while pumping window
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using System.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Reflection;

namespace ApexSerialEcr
{

    /// <summary>
    /// Exposed to COM. A COM client creates instances through the parameterless constructor, which
    /// leaves the port and ECR settings unset, so such a client must supply an EcrConfig through
    /// SetEcrConfig before any operation can pass its checks.
    /// </summary>
    [ComVisible(true)]
    public class Interface
    {
        /// <summary>
        /// Returns true for null, for an empty string and for a string made only of whitespace
        /// characters; for example "  \t" gives true and " a " gives false. It is used for receipt
        /// text, error text and response checks throughout this class.
        /// </summary>
        public static bool IsNullOrWhiteSpace(string value)
        {
            if (value == null || String.Empty.Equals(value))
            {
                return true;
            }
            // After Trim, a nonempty remainder starts with a non-whitespace character, so the loop
            // below returns false at its first check.
            value = value.Trim();
            if (String.Empty.Equals(value))
            {
                return true;
            }
            for (int i = 0; i < value.Length; i++)
            {
                if (!Char.IsWhiteSpace(value[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Holds every error recorded since the last reset, one timestamped line per error, as
        /// built by setLastError. It is null after the parameterless constructor until something
        /// sets it; the other constructors reset it to an empty string first. Locally built failure
        /// results copy it into their description.
        /// </summary>
        private string lastError { get; set; }
        /// <summary>
        /// Returns the whole accumulated text, which can hold several lines when an operation
        /// retried or failed at more than one step.
        /// </summary>
        public string GetLastError()
        {
            return lastError;
        }
        /// <summary>
        /// Only this method, setLastError with empty text, the constructors and a successful open()
        /// reset the text, so after a failed open it can still contain lines from earlier
        /// operations.
        /// </summary>
        public void clearLastError()
        {
            lastError = "";
        }
        /// <summary>
        /// An empty or whitespace argument resets the text instead of adding a line, which is how
        /// open() and the constructors clear it. Otherwise the message gets a local timestamp
        /// prefix; for example two calls with "A" and then "B" leave two lines, each starting with
        /// its own "yyyy-MM-dd HH:mm:ss.fff: " stamp.
        /// </summary>
        private void setLastError(string error)
        {
            if (IsNullOrWhiteSpace(error))
            {
                clearLastError();
                return;
            }
            if (IsNullOrWhiteSpace(lastError))
                lastError = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + ": " + error;
            else
                lastError = lastError + Environment.NewLine + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + ": " + error;
        }

        /// <summary>
        /// Sets the msg field of every request and response. All serializer settings in this class
        /// include StringEnumConverter, so the value travels as its name, for example "SALE" rather
        /// than 10, and Send recognises mirroring frames by finding the text "MSG_MIRRORING" in a
        /// payload.
        /// </summary>
        public enum Ecr_Txns
        {
            Unknown = 0,
            START = 1,
            LAST_TXN_STATUS = 2,
            MSG_MIRRORING = 3,
            SALE = 10,
            VOID = 11,
            REFUND = 13,
            SETTLE = 1000,
            DISCOUNT = 2200
        }

        /// <summary>
        /// Receives every trace line already prefixed with a local timestamp and ending with a
        /// newline; it is invoked on the calling thread from inside the blocking waits, so a slow
        /// handler lengthens every wait loop.
        /// </summary>
        public delegate void DebugTraceCallback(string text);
        private DebugTraceCallback callback_DebugTrace = null;
        /// <summary>
        /// Nothing is traced until this is set, so the traces written by the constructor's Init
        /// call, which runs before any callback can be assigned, are dropped.
        /// </summary>
        public void SetCallback_DebugTrace(DebugTraceCallback Callback_DebugTrace)
        {
            callback_DebugTrace = Callback_DebugTrace;
        }
        /// <summary>
        /// Receives the text receipt built by performSale and performRefund after a response has
        /// been parsed, whether the transaction was approved or not.
        /// </summary>
        public delegate void ReceiptCallback(string text);
        private ReceiptCallback callback_Receipt = null;
        public void SetCallback_Receipt(ReceiptCallback Callback_Receipt)
        {
            callback_Receipt = Callback_Receipt;
        }
        public delegate void MirroringMsgCallback(string title, string text);
        private MirroringMsgCallback callback_MirroringMsg = null;
        /// <summary>
        /// Setting this callback also writes "Y" into sendMirrorMsg of the current EcrConfig, so
        /// gEcrConfig must already be set; that flag goes out in every request and also gates
        /// SendMirroringMsg. A later SetEcrConfig replaces the object, and the flag of the new
        /// object then decides, so call this after SetEcrConfig.
        /// </summary>
        public void Setcallback_MirroringMsg(MirroringMsgCallback Callback_MirroringMsg)
        {
            gEcrConfig.sendMirrorMsg = "Y";
            callback_MirroringMsg = Callback_MirroringMsg;
        }

        /// <summary>
        /// Outcome of Send. Only ECR_OK lets callers go on to parse a response; every other value
        /// makes them close, reopen and resend. Send returns ECR_OK even when the response phase
        /// fails, in which case it leaves the response text empty and records the reason in
        /// lastError. ECR_ERROR serves only as the callers' starting value before the first Send.
        /// </summary>
        private enum ECR_RETVAL
        {
            ECR_OK = 0,
            ECR_ACK = 1000,
            ECR_TIMEOUT_ACK = 1001,
            ECR_ACK_RETRY_EXHAUSTED = 1002,
            ECR_ACK_NOT_RECEIVED = 1003,
            ECR_ACK_RECEIVE_ERROR = 1004,
            ECR_NAK = 2000,
            ECR_ERROR = 3000,
            ECR_UNAUTHORIZED_ACCESS = 3001,
            ECR_INVALID_OPERATION = 3002
        }

        /// <summary>
        /// Second byte of every outgoing frame, and the byte Send looks for after a start byte to
        /// find frames in the response. The byte constructor maps 0 to 1, so this is never 0 after
        /// construction.
        /// </summary>
        private byte gInterfaceProtocol = 0x01;

        /// <summary>
        /// Settings used to build SerialComPort; replaced by a default ComPortSettings when null at
        /// build time.
        /// </summary>
        private ComPortSettings gComConfig = null;
        /// <summary>
        /// Null whenever the port is closed; close() sets it to null and open() builds a new object
        /// from gComConfig each time, so a change to gComConfig applies at the next open.
        /// </summary>
        private SerialPort SerialComPort = null;
        /// <summary>
        /// Read field by field whenever a request is built; when null, each perform method fails
        /// early with "Invalid ECR Config".
        /// </summary>
        private EcrConfig gEcrConfig = null;
        /// <summary>
        /// Supplies the receipt Width used by receiptAddLine and the printPosReceipt value sent in
        /// requests.
        /// </summary>
        private PrinterConfig gPrinterConfig = new PrinterConfig();
        /// <summary>
        /// Set only by SwitchConfig to the configuration file path it was given.
        /// </summary>
        private string configPath = "";

        /// <summary>
        /// Leaves gComConfig, gEcrConfig, SerialComPort, lastError and _oldConfig null and adds no
        /// power-event handler; the first open() builds a port from a default ComPortSettings and
        /// adds the handler then.
        /// </summary>
        public Interface()
        {
        }
        
        /// <summary>
        /// Uses protocol byte 1. Init builds the SerialPort object without opening it; the port is
        /// opened only by the transaction methods.
        /// </summary>
        public Interface(ComPortSettings comConfig, EcrConfig ecrConfig, PrinterConfig printerConfig)
        {
            setLastError("");
            gInterfaceProtocol = 0x01;
            gComConfig = comConfig;
            gEcrConfig = ecrConfig;
            gPrinterConfig = printerConfig;
            Init();

            // Get the current configuration file.
            _oldConfig = AppDomain.CurrentDomain.GetData("APP_CONFIG_FILE").ToString();
        }

        /// <summary>
        /// Same as the three-argument constructor but lets the caller choose the protocol byte; 0
        /// is turned into 1, so passing 0x00 still gives frames that begin 02 01.
        /// </summary>
        public Interface(byte interfaceProtocolId, ComPortSettings comConfig, EcrConfig ecrConfig, PrinterConfig printerConfig)
        {
            setLastError("");
            gInterfaceProtocol = interfaceProtocolId == 0x00 ? (byte)0x01 : interfaceProtocolId;
            gComConfig = comConfig;
            gEcrConfig = ecrConfig;
            gPrinterConfig = printerConfig;
            Init();

            // Get the current configuration file.
            _oldConfig = AppDomain.CurrentDomain.GetData("APP_CONFIG_FILE").ToString();
        }

        /// <summary>
        /// Runs only once nothing holds the instance, which per the comment in Init requires the
        /// power-event handler to be removed first; it then closes any port still set, with the
        /// same traces and pauses as an ordinary close, and removes the handler once more.
        /// </summary>
        ~Interface()
        {
            close();
            Microsoft.Win32.SystemEvents.PowerModeChanged -= new Microsoft.Win32.PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
        }

        /// <summary>
        /// Builds the SerialPort object but does not open it, then registers for power-mode
        /// changes.
        /// </summary>
        private void Init()
        {
            InitSerialComPort();
            // SystemEvents holds this handler, so the instance stays reachable until the handler
            // is removed. close() removes it and open() adds it again, so once an operation has
            // closed its port the instance is no longer held.
            Microsoft.Win32.SystemEvents.PowerModeChanged += new Microsoft.Win32.PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
        }
        /// <summary>
        /// Takes effect from the next operation, because each perform method reads the
        /// configuration fields when it builds its request.
        /// </summary>
        public void SetEcrConfig(EcrConfig ecrConfig)
        {
            gEcrConfig = ecrConfig;
        }
        /// <summary>
        /// Returns the port names the system reports, in the order reported; the list is empty, not
        /// null, when no port exists.
        /// </summary>
        public static List<string> ListAvailableComs()
        {
            List<string> coms = new List<string>();

            string[] names = SerialPort.GetPortNames();
            foreach (string s in names)
            {
                coms.Add(s);
            }
            return coms;
        }
        /// <summary>
        /// Adds a local timestamp and a newline to the text; does nothing when no trace callback is
        /// set.
        /// </summary>
        private void SendDebugTrace(string text)
        {
            callback_DebugTrace?.Invoke(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + ": " + text + Environment.NewLine);
        }
        private void SendReceipt(string text)
        {
            callback_Receipt?.Invoke(text);
        }
        /// <summary>
        /// Forwards only when both the configuration flag is "Y" and a callback is set.
        /// </summary>
        private void SendMirroringMsg(string title, string text)
        {
            if (gEcrConfig.sendMirrorMsg == "Y")
                callback_MirroringMsg?.Invoke(title, text);
        }
        /// <summary>
        /// Masks the value of a "key" field before a request is written to the trace; for example
        /// "key" : "abc" becomes "key" : "***". Only the logged text changes, the bytes sent still
        /// carry the real value, and null gives an empty string.
        /// </summary>
        private static string RedactKey(string json)
        {
            if (json == null)
                return "";
            return Regex.Replace(json, "(\"key\"\\s*:\\s*\")[^\"]*(\")", "$1***$2");
        }
        /// <summary>
        /// Returns one receipt line of at most gPrinterConfig.Width characters followed by a
        /// newline, or an empty string when the text is blank. Alignment 'L', 'R' or 'C' in either
        /// case picks left, right or centred; any other character gives an empty string, so nothing
        /// is added to the receipt.
        /// </summary>
        private string receiptAddLine(string text, char align = 'L')
        {
            string line = "";
                 
            if (!IsNullOrWhiteSpace(text))
            {
                text = text.Trim();
                // Overlong text is cut before padding, so the pad widths below are never negative.
                if (text.Length > gPrinterConfig.Width)
                {
                    text = text.Substring(0, gPrinterConfig.Width);
                }

                switch (align)
                {
                    case 'L':
                    case 'l':
                        line = text;
                        break;
                    case 'R':
                    case 'r':
                        // With Width 32 and the text "SALE" (4 characters), 28 spaces go in front.
                        line = "".PadLeft(gPrinterConfig.Width - text.Length, ' ') + text;
                        break;
                    case 'C':
                    case 'c':
                        // Only the left side is padded; with Width 32 and a 5-character text, (32
                        // - 5) / 2 = 13 spaces go in front and the line ends right after the text.
                        line = "".PadLeft((gPrinterConfig.Width - text.Length) / 2, ' ') + text;
                        break;
                }

            }

            // A blank line, from blank text or an unknown alignment character, gets no newline, so
            // it adds nothing to the receipt.
            if (!IsNullOrWhiteSpace(line))
            {
                if (line.Length > gPrinterConfig.Width)
                {
                    line = line.Substring(0, gPrinterConfig.Width);
                }
                line += Environment.NewLine;
            }

            return line;
        }

        /// <summary>
        /// Puts text1 at the left and text2 at the right of one line. With Width 32, "MERCHANT ID:"
        /// (12 characters) and "123456" (6 characters) get 32 - 18 = 14 spaces between them. When
        /// both are blank the result is empty, and when only one is set it appears alone, text1 at
        /// the left or text2 at the right.
        /// </summary>
        private string receiptAddLine(string text1, string text2)
        {
            string line = "";

            if (!IsNullOrWhiteSpace(text1))
            {
                text1 = text1.Trim();
                line += text1;
            }
            if (!IsNullOrWhiteSpace(text2))
            {
                text2 = text2.Trim();

                // The test is strict, so a pair that fills exactly Width, such as 12 + 20 = 32,
                // takes the other branch.
                if (line.Length + text2.Length < gPrinterConfig.Width)
                {
                    line = line + "".PadLeft(gPrinterConfig.Width - (line.Length + text2.Length), ' ') + text2;
                }
                else
                {
                    // When the pair does not fit, the final cut below leaves the first Width
                    // characters of text1 followed directly by text2, with no gap.
                    line += text2;

                    line += line.Substring(0, gPrinterConfig.Width);
                }
            }

            // The result is cut to Width and ends with a newline unless it is blank.
            if (!IsNullOrWhiteSpace(line))
            {
                if (line.Length > gPrinterConfig.Width)
                {
                    line = line.Substring(0, gPrinterConfig.Width);
                }
                line += Environment.NewLine;
            }

            return line;
        }

        /// <summary>
        /// Builds a new SerialPort from gComConfig only when none exists; an existing object keeps
        /// its settings. Nothing here opens the port, and property assignments on a closed
        /// SerialPort take effect when it is opened.
        /// </summary>
        private void InitSerialComPort()
        {
            if (gComConfig == null)
            {
                SendDebugTrace("InitSerialComPort Warning: gComConfig is NULL, set to default");
                // From here on the defaults are kept in gComConfig, so later rebuilds use them
                // too.
                gComConfig = new ComPortSettings();
            }
            else
            {
                SendDebugTrace("gComConfig: " + gComConfig.ComPortName + ","
                    + gComConfig.BaudRate + ","
                    + gComConfig.Parity.ToString() + ","
                    + gComConfig.DataBits + ","
                    + gComConfig.StopBits.ToString() + ","
                    + gComConfig.Handshake.ToString()
                    );
            }

            if (SerialComPort == null)
            {
                SendDebugTrace("InitSerialComPort: set COM Port (" +
                    gComConfig.ComPortName + "," +
                    gComConfig.BaudRate + "," +
                    gComConfig.Parity.ToString() + "," +
                    gComConfig.DataBits + "," +
                    gComConfig.StopBits.ToString() + "," +
                    gComConfig.Handshake.ToString() +
                    ")"
                    );


                // SerialPort Init
                SerialComPort = new SerialPort();
                // The casts below map the configuration's numeric values straight onto the
                // System.IO.Ports enums, so the configured numbers must equal those enum values.
                SerialComPort.PortName = gComConfig.ComPortName;
                SerialComPort.BaudRate = gComConfig.BaudRate;
                SerialComPort.Parity = (Parity)gComConfig.Parity;
                SerialComPort.DataBits = gComConfig.DataBits;
                SerialComPort.StopBits = (StopBits)gComConfig.StopBits;
                SerialComPort.Handshake = (Handshake)gComConfig.Handshake;
            }


        }

        public bool Open()
        {
            return true;
        }
        public bool Close()
        {
            return true;
        }
        public bool IsOpened() {
            return false;
        }

        /// <summary>
        /// Tries up to three times to open the port. Each attempt first calls close(), which sets
        /// SerialComPort to null, so a fresh SerialPort is built from gComConfig before opening. On
        /// success it registers the power handler, empties both buffers and resets lastError; each
        /// failure records the exception message and pauses about 450 ms while pumping messages,
        /// and after three failures it returns false with all three messages in lastError.
        /// </summary>
        private bool open()
        {

            // GetVersion reads the assembly version on every open, so each trace session shows
            // which build is running.
            SendDebugTrace("ECR Open ("+ GetVersion() + ")");

            if (SerialComPort == null)
            {
                InitSerialComPort();
            }


            int retry = 0;

            while (retry < 3)
            {
                try
                {
                    SendDebugTrace("ECR Open(" + SerialComPort.PortName + ") retry#" + (retry + 1));

                    // Any close() exception is ignored so the new attempt still goes ahead; on a
                    // first call this also releases the port built by Init.
                    try { close(); } catch (Exception) { }

                    if (SerialComPort == null)
                    {
                        InitSerialComPort();
                    }

                    SendDebugTrace("SerialComPort.Open(" + SerialComPort.PortName + ")");

                    SerialComPort.Open();
                    // Paired with the removal in close(): every successful open adds one handler
                    // and every close removes one.
                    Microsoft.Win32.SystemEvents.PowerModeChanged += new Microsoft.Win32.PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
                    // Emptying both buffers right after opening keeps bytes left over from an
                    // earlier session from being read as this session's acknowledgement or
                    // response.
                    SerialComPort.DiscardOutBuffer();
                    SerialComPort.DiscardInBuffer();

                    // Resets the error text, including the "Serial Port not Set!" line close()
                    // writes when the port was already null, so lastError after a successful open
                    // holds only this operation's later errors.
                    setLastError("");
                    SendDebugTrace("ECR Open: COM Open Success.");
                    return true;
                }
                catch (Exception x)
                {
                    SendDebugTrace("ECR Open: COM Open Exception: " + x.Message);
                    setLastError("*** COM Open Error: " + x.Message);
                }
                // The three pauses add up to 450 ms between attempts, with window messages
                // processed in between so a UI stays responsive.
                Thread.Sleep(50);
                Application.DoEvents();
                Thread.Sleep(150);
                Application.DoEvents();
                Thread.Sleep(250);
                Application.DoEvents();

                retry++;
            }

            return false;
        }

        /// <summary>
        /// Returns false only when there is no port object, and also writes that to lastError;
        /// otherwise it returns true even when SerialPort.Close throws, in which case the message
        /// goes to lastError. The power handler is removed first in every case, so calling close()
        /// twice removes two handlers.
        /// </summary>
        private bool close()
        {
            SendDebugTrace("ECR Close: isOpen=" + isOpened());
            Microsoft.Win32.SystemEvents.PowerModeChanged -= new Microsoft.Win32.PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);

            if (SerialComPort == null)
            {
                SendDebugTrace("ECR Close: Serial Port not Set!");
                setLastError("ECR Close: Serial Port not Set!");
                return false; // <<<<<<<<<<<<<<<< FAILED >>>>>>>>>>>>>>>>>>>>>>>
            }

            // Discarding a buffer throws on a port that is not open; each discard has its own
            // guard so the other discard and the Close call below still run.
            try
            {
                SerialComPort.DiscardOutBuffer();
            }
            catch (Exception)
            {
            }

            try
            {
                SerialComPort.DiscardInBuffer();
            }
            catch (Exception)
            {
            }

            // The three fixed 100 ms pauses make every close take at least 300 ms, and open()
            // calls close() once per attempt.
            Thread.Sleep(100);
            Application.DoEvents();

            try
            {
                SerialComPort.Close();
                SendDebugTrace("COM Close Success.");
            }
            catch (Exception x)
            {
                SendDebugTrace("COM Close Exception: " + x.Message);
                setLastError("COM Close Exception: " + x.Message);
            }

            Thread.Sleep(100);
            Application.DoEvents();

            // Setting the field to null is what makes the next open() build a new port and makes
            // isOpened report false.
            SerialComPort = null;

            Thread.Sleep(100);
            Application.DoEvents();

            return true;
        }

        /// <summary>
        /// Returns the port's IsOpen state, or false when no port object exists, and traces the
        /// result either way.
        /// </summary>
        private bool isOpened()
        {
            bool retVal = false;
            if (SerialComPort == null)
            {
                SendDebugTrace("ECR isOpened, SerialComPort==null, Status= " + retVal);
                return false;
            }
            retVal = SerialComPort.IsOpen;
            SendDebugTrace("ECR isOpened, Status= " + retVal);
            return retVal;
        }

        /// <summary>
        /// Errors from close() are caught here so they end up in the trace and in lastError instead
        /// of leaving the event handler.
        /// </summary>
        private void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            try
            {
                SendDebugTrace("PowerModeChanged(): PowerMode =" + e.Mode);

                // Only a suspend closes the port; a status change (battery or charger) leaves an
                // operation running. Nothing reopens it here; the next operation opens it again.
                if (e.Mode == Microsoft.Win32.PowerModes.Suspend)
                    close();
            }
            catch (Exception x)
            {
                SendDebugTrace("PowerModeChanged Exception: " + x.Message);
                setLastError("*** PowerModeChanged Exception: " + x.Message);
            }
        }

        /// <summary>
        /// Apex PacketFraming
        /// Low level packet framing with [STX] protocol [Length] [Payload...] [ETX] [LRC]
        /// </summary>
        /// <param name="byteDataBlock">input data</param>
        /// <returns>packet with [STX] protocol [Length] [Payload...] [ETX] [LRC]</returns>
        private byte[] PacketFraming(byte[] byteDataBlock)
        {
            // Frame size is payload length plus 6; a 3-byte payload gives a 9-byte frame: start
            // byte, protocol byte, two length bytes, payload, end byte, check byte.
            byte[] retVal = new byte[1 + 1 + 2 + byteDataBlock.Length + 1 + 1]; //[STX] [protocol] [Length] [Payload...] [ETX] [LRC]
            // ShortString writes the length as four hex digits with the high byte first, and
            // HexStringToByteArray turns them into two bytes; a 300-byte payload gives "012C",
            // which becomes 0x01 0x2C.
            byte[] lenByte = ApexUtils.HexStringToByteArray(ApexUtils.ShortString((UInt16)byteDataBlock.Length));

            retVal[0] = 0x02;
            retVal[1] = gInterfaceProtocol;
            Buffer.BlockCopy(lenByte, 0, retVal, 2, 2);
            Buffer.BlockCopy(byteDataBlock, 0, retVal, 4, byteDataBlock.Length);
            retVal[4 + byteDataBlock.Length] = 0x03;

            // The check byte is the XOR of every byte from the protocol byte to the end byte; the
            // start byte and the check slot itself are left out. For protocol 0x01, length 0x00
            // 0x01, payload 0x41 and end 0x03 the result is 0x01^0x00^0x01^0x41^0x03 = 0x42.
            retVal[4 + byteDataBlock.Length + 1] = 0;
            for (int i = 1; i < retVal.Length - 1; i++)
            {
                retVal[4 + byteDataBlock.Length + 1] ^= retVal[i];
            } //for (int i = 1; i < retVal.Length - 1; i++)

            return retVal;
        }

        /// <summary>
        /// Send Request and Wait for Response
        /// <param name="txnName">PING, SALE, VOID, REFUND, SETTLE</param> 
        /// <param name="timeoutMS">response timeout in milli second</param> 
        /// </summary>
        /// <returns>ECR_RETVAL</returns>
        private ECR_RETVAL Send(string txnName, int timeoutMS, string msgReq, out string msgRsp, int retry = 0)
        {

            // Runs one exchange in two phases. First it writes the framed request and waits up to
            // 3000 ms for a one-byte acknowledgement, returning a failure code if it does not
            // arrive. Then it waits up to timeoutMS for response frames, sends mirroring frames to
            // the callback and keeps waiting while only those arrive, acknowledges the final
            // response and returns ECR_OK with msgRsp set to that frame as hex text. Errors in the
            // second phase go to lastError and leave msgRsp empty, but the result is still ECR_OK.
            SendDebugTrace("ECR Send(" + txnName + "), Retry=" + retry + ", TO= " + timeoutMS + ", MSG=[" + RedactKey(msgReq) + "]");

            string hexString = "";
            msgRsp = "";

            // Callers in this class never pass a retry value, so it stays 0 and this branch does
            // not run for them.
            if (retry >= 3)
            {
                SendDebugTrace("POS-->ECR (ACK): <Error> Retry exhausted...");
                return ECR_RETVAL.ECR_ACK_RETRY_EXHAUSTED;
            }

            // The request text becomes one byte per character, for example "AB" becomes 0x41 0x42,
            // and PacketFraming wraps those bytes.
            byte[] asciiBytes = ApexUtils.StringToAsciiBytes(msgReq);

            byte[] bytes = PacketFraming(asciiBytes);
            hexString = ApexUtils.ByteArrayToString(bytes);

            // Emptying both buffers before writing keeps a late acknowledgement or response from
            // an earlier exchange from being taken as the answer to this request.
            SerialComPort.DiscardOutBuffer();
            SerialComPort.DiscardInBuffer();

            // The write is outside the try below, so a write timeout or a closed port throws out
            // of Send into the perform method's catch, which records the error and returns a
            // failure without the close-reopen-resend cycle.
            SerialComPort.WriteTimeout = 5000;
            SerialComPort.Write(bytes, 0, bytes.Length);
            // The logged frame is rebuilt from the masked text, so its length bytes and check byte
            // can differ from the frame actually sent.
            string logHexString = ApexUtils.ByteArrayToString(PacketFraming(ApexUtils.StringToAsciiBytes(RedactKey(msgReq))));
            SendDebugTrace("ECR-->POS (REQ): " + logHexString);
            SendDebugTrace("                [" + ApexUtils.DisplayAscii(logHexString) + "]");

            // Reads append at posOffset, so one phase can collect at most 10240 bytes in this
            // buffer.
            byte[] buffer = new byte[1024*10];
            int posLen = 0;
            int posOffset = 0;

            try
            {
                // Wait for ACK
                SendDebugTrace("POS-->ECR      : Waiting ACK...");

                // The acknowledgement wait is fixed at 3000 ms and does not depend on timeoutMS.
                DateTime start = DateTime.Now;
                int waitACKTimeoutMs = 3000;
                int ackLoop = 0;

                posOffset = 0;
                while (true) //Loop breakup on READ-ACK or Timeout
                {
                    posLen = 0;
                    // A 100 ms read timeout keeps each Read short; when nothing arrives, Read
                    // throws TimeoutException, which the inner catch turns into one more pass of
                    // the loop.
                    SerialComPort.ReadTimeout = 100;

                    try
                    {
                        // POS system might be busy. There is a possibility the the READ64 IOCTL was not issue and 
                        //      hence CANCEL IO will throw TimeoutException. Need to catcjh that and continue
                        posLen = SerialComPort.Read(buffer, posOffset, buffer.Length - posOffset);
                        if (posLen > 0)
                            posOffset += posLen;
                        SendDebugTrace("POS-->ECR      : SerialComPort.Read(100ms), posLen=" + posLen + ", offset=" + posOffset + ", Data="+ ((posOffset>0)?ApexUtils.ByteArrayToString(buffer, posOffset):""));
                    }
                    catch (TimeoutException) { SendDebugTrace("POS-->ECR      : No ACK received within 100ms, posLen=" + posLen + ", offset=" + posOffset + ", Data=" + ((posOffset > 0) ? ApexUtils.ByteArrayToString(buffer, posOffset) : "")); }

                    if (posOffset > 0)
                    {
                        // ackLoop counts passes where the buffer holds any data, not reads that
                        // brought new data, so it keeps rising while the buffer sits unchanged.
                        ackLoop++;
                        // one byte received that contain ACK/NAK
                        if (posOffset == 1)
                        {
                            // The trace text calls 0x06 ACK and 0x15 NAK; a buffer holding exactly
                            // one of these ends the wait at once.
                            if (buffer[0] == 0x06 || buffer[0] == 0x15)
                            {
                                posLen = posOffset;
                                break;
                            }
                        }

                        // unexpected but receive the whole ACK & Response in one SerialPort.Read
                        if (posOffset >= 4)
                        {
                            // An acknowledgement followed by a whole frame, for example 06 02 01
                            // 00 02 xx xx 03 cc with nine bytes, has the end byte 0x03 second to
                            // last (index 7 = 9 - 2), so the wait ends with the frame already in
                            // hand.
                            if (buffer[0] == 0x06 && buffer[1] == 0x02 && buffer[posOffset - 2] == 0x03)
                            {
                                posLen = posOffset;
                                break;
                            }
                        }

                        // no more loop
                        if (ackLoop >= 5)
                        {
                            // After five passes with data in the buffer, whatever is there is
                            // judged below even if it matched neither pattern above.
                            posLen = posOffset;
                            break;
                        }
                    } //if (posOffset > 0)


                    TimeSpan t = DateTime.Now - start;
                    int ms = (int)t.TotalMilliseconds;

                    // The elapsed time is checked after each read, so the wait can run a read and
                    // a pause past 3000 ms; the TimeoutException thrown here is turned into
                    // ECR_TIMEOUT_ACK by the catch below.
                    if (ms >= waitACKTimeoutMs)
                    {
                        throw new TimeoutException();
                    }

                    SendDebugTrace("POS-->ECR      : Waiting ACK, Try again. Elapsed time=" + ms + "ms.");

                    // Window messages are processed between reads, so UI event handlers run inside
                    // this wait.
                    Application.DoEvents();
                    Thread.Sleep(50);
                } //while(true)


                // if buffer is empty, we expect the ACK
                if (posLen > 0 && buffer[0] == 0x06)
                {
                    // Only a buffer that starts with 0x06 counts as acknowledged; anything after
                    // that byte is treated as the start of the response.
                    hexString = ApexUtils.ByteArrayToString(buffer, posLen);
                    SendDebugTrace("POS-->ECR (ACK): " + hexString);
                    // The ACK byte is removed. If a response came in the same read, it is shifted
                    // to the start of the buffer; a whole frame there skips the wait for a
                    // response, and a partial one is read on below.
                    posLen--;
                    if (posLen > 0)
                    {
                        SendDebugTrace("POS-->ECR      : ACK & Data received at once");
                        byte[] buffer2 = new byte[1024*10];
                        Buffer.BlockCopy(buffer, 1, buffer2, 0, posLen);
                        Buffer.BlockCopy(buffer2, 0, buffer, 0, posLen);
                    }
                }
                else if (posLen > 0 && buffer[0] == 0x15)
                {
                    // A NAK is returned at once and the caller closes, reopens and resends the
                    // same request.
                    SendDebugTrace("POS-->ECR (NAK): POS send NAK");
                    return ECR_RETVAL.ECR_NAK; //<<<<<<<<<<<<<<<NAK>>>>>>>>>>>>>>>>
                }
                else
                {
                    // Data that does not start with 0x06 or 0x15, such as a response frame without
                    // an acknowledgement in front, counts as no acknowledgement.
                    SendDebugTrace("POS-->ECR (ACK): No ACK received");
                    return ECR_RETVAL.ECR_ACK_NOT_RECEIVED; // <<<<<<<<<<<<<< FAILED >>>>>>>>>>>>>>>>
                }
            }
            catch (TimeoutException) 
            {
                SendDebugTrace("POS-->ECR (ACK): Timeout waiting for ACK");
                SendDebugTrace("POS-->ECR (ACK): >>> Retry");
                // Every failure of the acknowledgement phase returns a code instead of throwing,
                // and the caller's loop decides whether to resend.
                return ECR_RETVAL.ECR_TIMEOUT_ACK; // <<<<<<<<<<<<<< FAILED >>>>>>>>>>>>>>>>
            }
            catch (UnauthorizedAccessException) 
            {
                SendDebugTrace("POS-->ECR (ACK): waiting for ACK: Unauthorized Access Exception");
                return ECR_RETVAL.ECR_UNAUTHORIZED_ACCESS; // <<<<<<<<<<<<<< FAILED >>>>>>>>>>>>>>>>
            }
            catch (InvalidOperationException) 
            {
                SendDebugTrace("POS-->ECR (ACK): waiting for ACK: Invalid Operation Exception");
                return ECR_RETVAL.ECR_INVALID_OPERATION; // <<<<<<<<<<<<<< FAILED >>>>>>>>>>>>>>>>
            }
            catch (Exception x) 
            {
                SendDebugTrace("POS-->ECR (ACK): waiting for ACK: " + x.Message);
                return ECR_RETVAL.ECR_ACK_RECEIVE_ERROR; // <<<<<<<<<<<<<< FAILED >>>>>>>>>>>>>>>>
            }


            // Set to true only when a batch of frames held nothing but mirroring messages, which
            // makes the loop below wait for another batch.
            bool blnWaitResp = false;

            do{
            blnWaitResp = false;

            try
            {
                DateTime start;
                int respTimeoutMs;

                // posLen is nonzero here only when the response arrived together with the ACK. A
                // frame that does not end there (ETX second to last) is read on in the same buffer.
                if (posLen < 2 || buffer[posLen - 2] != 0x03)
                {
                    // Wait for response
                    SendDebugTrace("POS-->ECR      : Waiting Response...");

                    // With no bytes carried over from the acknowledgement read, a new buffer is
                    // used; otherwise the carried bytes are kept and the reads below append after
                    // them.
                    if (posLen == 0)
                        buffer = new byte[1024 * 10];

                    // The response timeout restarts on each pass of the outer loop, so after
                    // mirroring-only batches the total wait can be several times timeoutMS.
                    start = DateTime.Now;
                    respTimeoutMs = timeoutMS;
                    int loop = 0;

                    // Reads continue after any carried bytes, so a frame split between the
                    // acknowledgement read and later reads is rebuilt in one piece.
                    posOffset = posLen;
                    while (true) //Loop breakup on READ-ACK or Timeout
                    {
                        posLen = 0;
                        SerialComPort.ReadTimeout = 100;

                        try
                        {
                            // POS system might be busy. There is a possibility the the READ64 IOCTL was not issue and 
                            //      hence CANCEL IO will throw TimeoutException. Need to catcjh that and continue
                            posLen = SerialComPort.Read(buffer, posOffset, buffer.Length - posOffset);
                            if (posLen > 0)
                                posOffset += posLen;
                        }
                        catch (TimeoutException) { }

                        if (posOffset > 0)
                        {
                            // Like ackLoop, this counts passes with data in the buffer, whether or
                            // not the last read added anything.
                            loop++;

                            // After ten reads with data the buffer is taken as complete at the
                            // first read that brings nothing more, so a long response on a slow
                            // line is read to its end. While nothing arrives, only the overall
                            // timeout ends the loop.
                            if (loop >= 10 && posLen == 0)
                            {
                                posLen = posOffset;
                                break;
                            }
                        } //if (posOffset > 0)

                        TimeSpan t = DateTime.Now - start;
                        int ms = (int)t.TotalMilliseconds;

                        //Overall Timeout detection
                        if (ms >= respTimeoutMs)
                        {
                            // Data that has not met the ten-pass rule when the time runs out is
                            // dropped; the catch below records "Timeout waiting for response" and
                            // Send still returns ECR_OK with an empty msgRsp, which the caller
                            // reports as "Empty or Null Response.".
                            throw new TimeoutException();
                        }

                        Application.DoEvents();
                        Thread.Sleep(50);
                    } //while(true)

                    // Anything that arrives after the buffer was taken as complete is discarded here.
                    SerialComPort.DiscardOutBuffer();
                    SerialComPort.DiscardInBuffer();

                } //if (posLen < 2 || buffer[posLen - 2] != 0x03)

                if (posLen > 0)
                {
                    // The whole buffered response becomes uppercase hex text, two characters per
                    // byte, and all parsing below works on that text.
                    hexString = ApexUtils.ByteArrayToString(buffer, posLen);

                    msgRsp = "";
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(hexString))
                        {
                            //buffer might contain St050 message + response message which must be combined. might also comtain multiple 0x02 & 0x03
                            string rsp = hexString;
                            List<string> lsMsgValue = new List<string>();
                            // An STX followed by this interface's protocol byte, whatever the
                            // length. Several frames can be stacked in one read.
                            while (rsp.Contains("02" + gInterfaceProtocol.ToString("X2")))
                            {
                                // The end of a frame is taken as the first "7D03" in the remaining
                                // text plus four characters for the match itself and two more for
                                // the check byte; everything from the start of the text to that
                                // point forms one frame.
                                int posEtx = rsp.IndexOf("7D03") + 6;
                                string t = rsp.Substring(0, posEtx);
                                SendDebugTrace("POS-->ECR:   End = " + posEtx);
                                SendDebugTrace("POS-->ECR: Length= " + rsp.Length);
                                SendDebugTrace("POS-->ECR:      t= " + t);
                                lsMsgValue.Add(t);
                                if (posEtx > rsp.Length)
                                {
                                    break; //no more waiting for complete messages
                                }
                                // The rest of the text after the frame is searched again, so
                                // several stacked frames are split off one after another until no
                                // start byte with this protocol byte is left.
                                rsp = rsp.Substring(posEtx, rsp.Length - posEtx);
                                SendDebugTrace("POS-->ECR:    rsp= " + rsp);
                            }

                            bool mirrorMsgReceived = false;
                            foreach (string m in lsMsgValue)
                            {
                                rsp = m;
                                // A frame of fewer than 12 hex characters (6 bytes) cannot hold a
                                // header and trailer and is skipped.
                                if (rsp.Length >= 12)
                                {
                                    // Cutting 8 hex characters (start, protocol and two length
                                    // bytes) and 4 at the end (end byte and check byte) leaves the
                                    // payload; an 18-character frame keeps 18 - 12 = 6 characters,
                                    // a 3-byte payload, which DisplayAscii turns into text.
                                    rsp = ApexUtils.DisplayAscii(rsp.Substring(8, rsp.Length - 8 - 4));

                                    // Mirroring frames are recognised by the enum name that
                                    // StringEnumConverter writes into the msg field.
                                    if (rsp.Contains("MSG_MIRRORING"))
                                    {
                                        mirrorMsgReceived = true;
                                        try
                                        {
                                            EcrRsp_MirroringMsg Mirroring_ret;
                                            Mirroring_ret = EcrRsp_MirroringMsg.Deserialize(rsp);
                                            Mirroring_ret.jsonData = rsp;
                                            // Only a payload whose msg field really parses as
                                            // MSG_MIRRORING is forwarded; a parse error is traced
                                            // and skipped so the remaining frames are still
                                            // handled.
                                            if (Mirroring_ret.msg == Ecr_Txns.MSG_MIRRORING)
                                            {
                                                SendDebugTrace("POS-->ECR (MSG_MIRRORING): Title=" + Mirroring_ret.title + ", Text=" + Mirroring_ret.text);
                                                SendMirroringMsg(Mirroring_ret.title, Mirroring_ret.text);
                                            }
                                        }
                                        catch (Exception x) { SendDebugTrace("POS-->ECR (MSG_MIRRORING Exception1): " + x.Message); }
                                    }
                                    else
                                    {
                                        // msgRsp keeps the raw frame as hex text, not the payload,
                                        // and callers strip the header and trailer themselves;
                                        // when several non-mirroring frames arrive, the last one
                                        // wins.
                                        msgRsp = m;
                                    }  
                                }
                            } //foreach (string m in lsMsgValue)

                            // When only mirroring frames came, the loop goes round again; continue
                            // in a do-while jumps to the condition, which is now true, so no
                            // acknowledgement is sent for this batch and a fresh buffer is read.
                            if (mirrorMsgReceived && string.IsNullOrWhiteSpace(msgRsp))
                            {
                                hexString = "";
                                msgRsp = "";

                                blnWaitResp = true;
                                posLen = 0;

                                continue; //process stacked multiple response messages
                            } //if (mirrorMsgReceived && string.IsNullOrWhiteSpace(msgRsp))
                        } //if (!string.IsNullOrWhiteSpace(hexString))
                    }
                    catch (Exception x)
                    {
                        // Errors while splitting or parsing are traced but not written to
                        // lastError; msgRsp keeps whatever was set before the error and the final
                        // acknowledgement below is still sent.
                        SendDebugTrace("POS-->ECR (MSG_MIRRORING Exception2): " + x.Message);
                    }


                    SendDebugTrace("POS-->ECR (RSP): final response received [" + hexString + "]");
                    SendDebugTrace("                                         [" + ApexUtils.DisplayAscii(hexString) + "]");

                    // About 50 ms of pumped pauses come before the acknowledgement is written.
                    for (int i = 0; i < 5; i++)
                    {
                        Application.DoEvents();
                        Thread.Sleep(10);
                    }

                    // A single 0x06 byte acknowledges the response; it is written even when msgRsp
                    // ended up empty after a parse error.
                    bytes = new byte[1];
                    bytes[0] = 0x06;

                    SerialComPort.WriteTimeout = 5000;
                    SerialComPort.Write(bytes, 0, bytes.Length);
                    SendDebugTrace("ECR-->POS (ACK): final ACK sent to POS");

                    // About 250 ms of pumped pauses follow the acknowledgement before Send returns
                    // and the caller usually closes the port.
                    for (int i = 0; i < 5; i++)
                    {
                        Application.DoEvents();
                        Thread.Sleep(50);
                    }
                }
                else
                {
                    SendDebugTrace("POS-->ECR (RSP): " + "Error posLen=" + posLen);
                }
            }
            catch (TimeoutException) 
            {
                SendDebugTrace("POS-->ECR (RSP): Timeout waiting for response");
                // Response-phase errors reach the caller only through lastError and an empty
                // msgRsp; the return value below stays ECR_OK.
                setLastError("Timeout waiting for response");
            }
            catch (UnauthorizedAccessException) 
            {
                SendDebugTrace("POS-->ECR (RSP): Unauthorized Access Exception");
                setLastError("Unauthorized Access Exception waiting for response");
            }
            catch (InvalidOperationException) 
            {
                SendDebugTrace("POS-->ECR (RSP): Invalid Operation Exception");
                setLastError("Invalid Operation Exception waiting for response");
            }
            catch (Exception x) 
            {
                SendDebugTrace("POS-->ECR (RSP): " + x.Message);
                setLastError("Response Exception: " + x.Message);
            }

        } while (blnWaitResp);

            SendDebugTrace("ECR Send(" + txnName + ") End.");

            // Every path that gets here returns ECR_OK, whatever happened in the response phase.
            return ECR_RETVAL.ECR_OK;
        }

        /// <summary>
        /// Builds one text from an exception and all its inner exceptions, each as message, stack
        /// trace and a blank line, from outermost to innermost; a null argument gives an empty
        /// string.
        /// </summary>
        private static string FlattenException(Exception exception)
        {
            var stringBuilder = new StringBuilder();

            while (exception != null)
            {
                stringBuilder.AppendLine(exception.Message);
                stringBuilder.AppendLine(exception.StackTrace);
                stringBuilder.AppendLine();

                exception = exception.InnerException;
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Sends a START request built from the current configuration, resending up to three times
        /// with a close and reopen after each failed exchange, and returns the parsed reply or a
        /// local failure result with code "xx" and lastError as description. Perform methods call
        /// it with 10 s when fPingBefore is set and stop unless the reply has isApproved true, so
        /// that flag must come from the terminal's JSON.
        /// </summary>
        private EcrRsp_StartSession startSession(int timeoutMS)
        {
            try
            {
                SendDebugTrace("ECR StartSession, TO= " + timeoutMS);
                try
                {
                    EcrReq_StartSession start_req = new EcrReq_StartSession();
                    EcrRsp_StartSession start_ret;
                    start_req.sendMirrorMsg = gEcrConfig.sendMirrorMsg;
                    start_req.tid = gEcrConfig.Tid;
                    start_req.mid = gEcrConfig.Mid;
                    start_req.key = gEcrConfig.MerchantSecureKey;
                    // Fourteen digits from the PC's local clock, year first down to seconds.
                    start_req.datetime = DateTime.Now.ToString("yyyyMMddHHmmss");
                    start_req.username = gEcrConfig.EcrTillerUserName;
                    start_req.fullname = gEcrConfig.EcrTillerFullName;
                    start_req.curr = gEcrConfig.EcrCurrencyCode;
                    // A start request always carries an empty reference.
                    start_req.@ref = "";

                    // Indented JSON is sent as is, so its line breaks and spaces travel as bytes
                    // and count in the frame length.
                    string req = start_req.Serialize(Newtonsoft.Json.Formatting.Indented);
                    string strRsp = "";
                    ECR_RETVAL retVal = ECR_RETVAL.ECR_ERROR;

                    // Only a failed exchange advances attempt, and even after the third failure
                    // the port is closed and reopened. Each successful reopen resets lastError and
                    // the acknowledgement phase writes no error text, so after three NAKs the
                    // returned description can be empty; a failed reopen ends the loop with
                    // open()'s error text in lastError.
                    int attempt = 0;
                    while (attempt < 3)
                    {
                        retVal = Send("StartSession", timeoutMS, req, out strRsp);
                        if (retVal != ECR_RETVAL.ECR_OK)
                        {
                            //invalid response or not responce
                            close();
                            if (open())
                                ; //continue
                            else
                                break;
                        }
                        else
                        {
                            break;
                        }
                        attempt++;
                    }

                    if (retVal == ECR_RETVAL.ECR_OK)
                    {
                        if (!IsNullOrWhiteSpace(strRsp))
                        {
                            if (strRsp.Length >= 12)
                            {
                                // Substring(8, length - 12) drops the four header bytes and the
                                // two trailing bytes of the hex frame, and DisplayAscii turns the
                                // payload into the JSON text; control bytes in it come out as
                                // dots.
                                strRsp = ApexUtils.DisplayAscii(strRsp.Substring(8, strRsp.Length - 12));
                                start_ret = EcrRsp_StartSession.Deserialize(strRsp);
                                SendDebugTrace("Start.rsp: " + start_ret.Serialize(Newtonsoft.Json.Formatting.Indented));
                                return start_ret; // <<<<<<<<<<<<<<<< Success >>>>>>>>>>>>>>>
                            }
                            else
                            {
                                setLastError("Invalid Response Length.");
                            }
                        }
                        else
                        {
                            setLastError("Empty or Null Response.");
                        }
                    }

                    // Reached when the exchange failed or the reply was empty or too short; code
                    // "xx" marks a result built here rather than parsed from the terminal.
                    return new EcrRsp_StartSession
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                } // try
                catch (Exception x1)
                {
                    SendDebugTrace("ECR StartSession Exception: " + x1.Message);
                    setLastError("ECR StartSession Exception: " + x1.Message);
                }
            } // try
            catch (Exception x0)
            {
                SendDebugTrace("ECR StartSession General Exception: " + x0.Message);
                setLastError("ECR StartSession General Exception: " + x0.Message);
            }

            return new EcrRsp_StartSession
            {
                code = "xx",
                description = lastError,
                isApproved = false
            };
        } //startSession()
        
        /// <summary>
        /// Sends the same START request as startSession, but checks first that a configuration
        /// exists and that it has a TID and a currency. Failure results built here do not set
        /// isApproved, which stays false from the EcrRsp_Common constructor.
        /// </summary>
        private EcrRsp_StartSession performPing(int timeoutMS)
        {
            SendDebugTrace("ECR performPing, TO= " + timeoutMS);
            if (gEcrConfig == null)
            {
                setLastError("Invalid ECR Config");

                return new EcrRsp_StartSession
                {
                    code = "xx",
                    description = lastError
                };
            }

            if (String.IsNullOrEmpty(gEcrConfig.Tid))
            {
                setLastError("Invalid TID");

                return new EcrRsp_StartSession
                {
                    code = "xx",
                    description = lastError
                };
            }

            if (String.IsNullOrEmpty(gEcrConfig.EcrCurrencyCode))
            {
                setLastError("Invalid Currency");

                return new EcrRsp_StartSession
                {
                    code = "xx",
                    description = lastError
                };
            }

            try
            {
                EcrReq_StartSession start_req = new EcrReq_StartSession();
                EcrRsp_StartSession start_ret;
                start_req.sendMirrorMsg = gEcrConfig.sendMirrorMsg;
                start_req.tid = gEcrConfig.Tid;
                start_req.mid = gEcrConfig.Mid;
                start_req.key = gEcrConfig.MerchantSecureKey;
                start_req.datetime = DateTime.Now.ToString("yyyyMMddHHmmss");
                start_req.username = gEcrConfig.EcrTillerUserName;
                start_req.fullname = gEcrConfig.EcrTillerFullName;
                start_req.curr = gEcrConfig.EcrCurrencyCode;
                start_req.@ref = "";

                string req = start_req.Serialize(Newtonsoft.Json.Formatting.Indented);
                string strRsp = "";
                ECR_RETVAL retVal = ECR_RETVAL.ECR_ERROR;

                int attempt = 0;
                while (attempt < 3)
                {
                    // The same close, reopen and resend cycle as in startSession, up to three
                    // exchanges.
                    retVal = Send("Ping", timeoutMS, req, out strRsp);
                    if (retVal != ECR_RETVAL.ECR_OK)
                    {
                        //invalid response or not responce
                        close();
                        if (open())
                            ; //continue
                        else
                            break;
                    }
                    else
                    {
                        break;
                    }
                    attempt++;
                }

                if (retVal == ECR_RETVAL.ECR_OK)
                {
                    if (!IsNullOrWhiteSpace(strRsp))
                    {
                        if (strRsp.Length >= 12)
                        {
                            strRsp = ApexUtils.DisplayAscii(strRsp.Substring(8, strRsp.Length - 12));
                            start_ret = EcrRsp_StartSession.Deserialize(strRsp);
                            SendDebugTrace("Ping.rsp: " + start_ret.Serialize(Newtonsoft.Json.Formatting.Indented));

                            return start_ret; // <<<<<<<<<<<<<<<< Success >>>>>>>>>>>>>>>
                        }
                        else
                        {
                            setLastError("Invalid Response Length.");
                        }
                    }
                    else
                    {
                        setLastError("Empty or Null Response.");
                    }
                }

                return new EcrRsp_StartSession
                {
                    code = "xx",
                    description = lastError
                };
            }
            catch (Exception x1)
            {
                SendDebugTrace("ECR performPing Exception: " + x1.Message);
                setLastError("ECR performPing Exception: " + x1.Message);
            }

            return new EcrRsp_StartSession
            {
                code = "xx",
                description = lastError
            };
        } //performPing()
        /// <summary>
        /// Opens the port, runs performPing and closes the port; if open() fails, its error text
        /// becomes the description.
        /// </summary>
        public EcrRsp_StartSession Ping(int timeoutMS)
        {
            try
            {
                SendDebugTrace("ECR Ping, TO= " + timeoutMS);
                if (!open())
                {
                    SendDebugTrace("ECR Ping: Open Failed [" + lastError + "]");
                    return new EcrRsp_StartSession
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                }

                EcrRsp_StartSession ret = performPing(timeoutMS);

                // The port is closed after every completed ping, so each operation starts from a
                // new SerialPort.
                close();

                return ret;
            }
            catch (Exception x0)
            {
                SendDebugTrace("ECR Ping General Exception: " + x0.Message);
                setLastError("ECR Ping General Exception: " + x0.Message);
            }

            return new EcrRsp_StartSession
            {
                code = "xx",
                description = lastError,
                isApproved = false
            };
        } //Ping()

        /// <summary>
        /// Sends a DISCOUNT request for the given amount and returns the terminal's parsed reply
        /// with jsonData set, or a local result with code "xx". The configuration and amount checks
        /// come first, then the optional start session, then the usual three-attempt exchange. No
        /// receipt is built for this request.
        /// </summary>
        private EcrRsp_Discount performDiscountInquiry(string amount, string ecrReference, string ecrInvoice, int timeoutMS = 120 * 1000, bool fPingBefore = true)
        {
            SendDebugTrace("ECR performDiscountInquiry, TO= " + timeoutMS + ", Amount" + amount + ", ecrReference" + ecrReference + ",ecrInvoice" + ecrInvoice);
            if (gEcrConfig == null)
            {
                setLastError("Invalid ECR Config");

                return new EcrRsp_Discount
                {
                    code = "xx",
                    description = lastError
                };
            }

            if (String.IsNullOrEmpty(gEcrConfig.Tid))
            {
                setLastError("Invalid TID");

                return new EcrRsp_Discount
                {
                    code = "xx",
                    description = lastError
                };
            }

            if (String.IsNullOrEmpty(gEcrConfig.EcrCurrencyCode))
            {
                setLastError("Invalid Currency");

                return new EcrRsp_Discount
                {
                    code = "xx",
                    description = lastError
                };
            }

            decimal amt = 0;
            // decimal.TryParse uses the current culture, so "12.5" parses where the decimal
            // separator is a dot; the amount is then written with three decimals, so 12.5 goes out
            // as 12.500.
            if (String.IsNullOrEmpty(amount) || !decimal.TryParse(amount, out amt))
            {
                setLastError("Invalid Amount [" + amount + "]");

                return new EcrRsp_Discount
                {
                    code = "xx",
                    description = lastError
                };
            }

            if (fPingBefore)
            {
                EcrRsp_StartSession start = startSession(10 * 1000);
                if (!start.isApproved)
                {
                    SendDebugTrace("ECR performSale, Start Session Declined (" + start.code + ":" + start.description + ")");

                    // A declined start session passes the terminal's own code and description back
                    // to the caller.
                    return new EcrRsp_Discount
                    {
                        code = start.code,
                        description = start.description,
                        isApproved = false
                    };
                }
            } //if (fPingBefore)

            try
            {
                EcrReq_Discount disc_req = new EcrReq_Discount();
                disc_req.sendMirrorMsg = gEcrConfig.sendMirrorMsg;
                disc_req.tid = gEcrConfig.Tid;
                disc_req.mid = gEcrConfig.Mid;
                disc_req.key = gEcrConfig.MerchantSecureKey;
                disc_req.printPosReceipt = gPrinterConfig.printPosReceipt;
                disc_req.datetime = DateTime.Now.ToString("yyyyMMddHHmmss");
                disc_req.amt = amt;
                disc_req.username = gEcrConfig.EcrTillerUserName;
                disc_req.fullname = gEcrConfig.EcrTillerFullName;
                disc_req.curr = gEcrConfig.EcrCurrencyCode;
                disc_req.inv = ecrInvoice;
                disc_req.@ref = ecrReference;

                string req = disc_req.Serialize(Newtonsoft.Json.Formatting.Indented);
                string strRsp = "";
                ECR_RETVAL retVal = ECR_RETVAL.ECR_ERROR;

                int attempt = 0;
                while (attempt < 3)
                {
                    retVal = Send("DiscountInquiry", timeoutMS, req, out strRsp);
                    if (retVal != ECR_RETVAL.ECR_OK)
                    {
                        //invalid response or not responce
                        close();
                        if (open())
                            ; //continue
                        else
                            break;
                    }
                    else
                    {
                        break;
                    }
                    attempt++;
                }



                if (retVal == ECR_RETVAL.ECR_OK)
                {
                    SendDebugTrace("Sale.rsp: " + strRsp);
                    if (!IsNullOrWhiteSpace(strRsp))
                    {
                        if (strRsp.Length >= 12)
                        {
                            strRsp = ApexUtils.DisplayAscii(strRsp.Substring(8, strRsp.Length - 12));

                            EcrRsp_Discount disc_ret1;
                            disc_ret1 = EcrRsp_Discount.Deserialize(strRsp);
                            SendDebugTrace("Discount.rsp: " + disc_ret1.Serialize(Newtonsoft.Json.Formatting.Indented));
                            // jsonData keeps the payload text exactly as converted for parsing.
                            disc_ret1.jsonData = strRsp;

                            return disc_ret1;  // <<<<<<<<<<<<<<<< Success >>>>>>>>>>>>>>>
                        }
                        else
                        {
                            setLastError("Invalid Response Length.");
                        }
                    }
                    else
                    {
                        setLastError("Empty or Null Response.");
                    }
                }

                return new EcrRsp_Discount
                {
                    code = "xx",
                    description = lastError
                };
            }
            catch (Exception x1)
            {
                SendDebugTrace("ECR performDiscountInquiry Exception: " + x1.Message);
                setLastError("ECR performDiscountInquiry Exception: " + x1.Message);
            }

            return new EcrRsp_Discount
            {
                code = "xx",
                description = lastError
            };
        }
        /// <summary>
        /// Opens the port, runs performDiscountInquiry and closes the port; the port stays closed
        /// between operations.
        /// </summary>
        public EcrRsp_Discount DiscountInquiry(string amount, string ecrReference, string ecrInvoice, int timeoutMS = 120 * 1000, bool fPingBefore = true)
        {
            try
            {
                SendDebugTrace("ECR DiscountInquiry, TO= " + timeoutMS + ", Amount" + amount + ", ecrReference" + ecrReference + ",ecrInvoice" + ecrInvoice);
                if (!open())
                {
                    SendDebugTrace("ECR DiscountInquiry: Open Failed [" + lastError + "]");
                    return new EcrRsp_Discount
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                }

                EcrRsp_Discount ret = performDiscountInquiry(amount, ecrReference, ecrInvoice, timeoutMS, fPingBefore);

                close();

                return ret;
            }
            catch (Exception x0)
            {
                SendDebugTrace("ECR DiscountInquiry General Exception: " + x0.Message);
                setLastError("ECR DiscountInquiry General Exception: " + x0.Message);
            }

            return new EcrRsp_Discount
            {
                code = "xx",
                description = lastError,
                isApproved = false
            };
        } //DiscountInquiry()

        /// <summary>
        /// Sends a SALE request and returns the terminal's parsed reply; after a parsed reply it
        /// also builds a text receipt and sends it to the receipt callback. Checks run in this
        /// order: configuration present, TID, currency, amount parse, then the optional start
        /// session. Every locally built failure sets code "xx" and copies lastError into
        /// description.
        /// </summary>
        private EcrRsp_Sale performSale(string amount, string ecrReference, string ecrInvoice, int timeoutMS = 120*1000, bool fPingBefore = true)
        {
            try
            {
                SendDebugTrace("ECR performSale, TO= " + timeoutMS + ", Amount= " + amount + ", ecrReference= " + ecrReference + ",ecrInvoice= " + ecrInvoice);
                if (gEcrConfig == null)
                {
                    setLastError("Invalid ECR Config");

                    return new EcrRsp_Sale
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                }

                if (String.IsNullOrEmpty(gEcrConfig.Tid))
                {
                    setLastError("Invalid TID");

                    return new EcrRsp_Sale
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                }

                if (String.IsNullOrEmpty(gEcrConfig.EcrCurrencyCode))
                {
                    setLastError("Invalid Currency");

                    return new EcrRsp_Sale
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                }

                decimal amt = 0;
                // The amount must parse as a decimal in the current culture; the request carries
                // the parsed value with three decimals, not the original text.
                if (String.IsNullOrEmpty(amount) || !decimal.TryParse(amount, out amt))
                {
                    setLastError("Invalid Amount [" + amount + "]");

                    return new EcrRsp_Sale
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                }

                if (fPingBefore)
                {
                    EcrRsp_StartSession start = startSession(10 * 1000);
                    if (!start.isApproved)
                    {
                        SendDebugTrace("ECR performSale, Start Session Declined (" + start.code + ":" + start.description + ")");

                        return new EcrRsp_Sale
                        {
                            code = start.code,
                            description = start.description,
                            isApproved = false
                        };
                    }
                } //if (fPingBefore)

                try
                {
                    EcrReq_Sale sale_req = new EcrReq_Sale();
                    sale_req.sendMirrorMsg = gEcrConfig.sendMirrorMsg;
                    sale_req.tid = gEcrConfig.Tid;
                    sale_req.mid = gEcrConfig.Mid;
                    sale_req.key = gEcrConfig.MerchantSecureKey;
                    sale_req.printPosReceipt = gPrinterConfig.printPosReceipt;
                    sale_req.datetime = DateTime.Now.ToString("yyyyMMddHHmmss");
                    sale_req.amt = amt;
                    sale_req.username = gEcrConfig.EcrTillerUserName;
                    sale_req.fullname = gEcrConfig.EcrTillerFullName;
                    sale_req.curr = gEcrConfig.EcrCurrencyCode;
                    sale_req.inv = ecrInvoice;
                    sale_req.@ref = ecrReference;

                    // The whole request, including the merchant key, goes to Send as text; only
                    // the traced copy is masked.
                    string req = sale_req.Serialize(Newtonsoft.Json.Formatting.Indented);
                    string strRsp = "";
                    ECR_RETVAL retVal = ECR_RETVAL.ECR_ERROR;

                    int attempt = 0;
                    // Up to three exchanges; after each failed one the port is closed and
                    // reopened, and a failed reopen stops the loop.
                    while (attempt < 3)
                    {
                        retVal = Send("Sale", timeoutMS, req, out strRsp);
                        if (retVal != ECR_RETVAL.ECR_OK)
                        {
                            //invalid response or not responce
                            close();
                            if (open())
                                ; //continue
                            else
                                break;
                        }
                        else
                        {
                            break;
                        }
                        attempt++;
                    }

                    if (retVal == ECR_RETVAL.ECR_OK)
                    {
                        SendDebugTrace("Sale.rsp: " + strRsp);
                        if (!IsNullOrWhiteSpace(strRsp))
                        {
                            if (strRsp.Length >= 12)
                            {
                                // Header and trailer are stripped here as in startSession:
                                // Substring(8, length - 12) keeps only the payload hex, which
                                // DisplayAscii turns into text.
                                strRsp = ApexUtils.DisplayAscii(strRsp.Substring(8, strRsp.Length - 12));

                                EcrRsp_Sale sale_ret1;
                                sale_ret1 = EcrRsp_Sale.Deserialize(strRsp);
                                SendDebugTrace("Sale.rsp: " + sale_ret1.Serialize(Newtonsoft.Json.Formatting.Indented));
                                // set JsonData
                                sale_ret1.jsonData = strRsp;

                                // ===========================================
                                //  Receipt Building
                                // ===========================================
                                string strReceipt = "";
                                // Each labelled pair puts the label at the left and the terminal's
                                // value at the right edge of the receipt width.
                                strReceipt += receiptAddLine("MERCHANT ID:", sale_ret1.hostMid);
                                strReceipt += receiptAddLine("TERMINAL ID:", sale_ret1.hostTid);
                                strReceipt += receiptAddLine("SERIAL NUM.:", sale_ret1.serial);

                                strReceipt += receiptAddLine("SALE", 'L');
                                strReceipt += receiptAddLine(sale_ret1.issuerName, 'L');
                                strReceipt += receiptAddLine(sale_ret1.pan, 'L');
                                // Only card slots 3 and 4 get the AID and TVR lines taken from the
                                // emv object.
                                if (sale_ret1.cardSlot == 3 || sale_ret1.cardSlot == 4)
                                    strReceipt += receiptAddLine("AID:" + sale_ret1.emv.aid, 'L');
                                if (sale_ret1.cardSlot == 3 || sale_ret1.cardSlot == 4)
                                    strReceipt += receiptAddLine("TVR:" + sale_ret1.emv.tvr, sale_ret1.emv.appName);

                                // Date and time come from the PC clock when the receipt is built,
                                // not from the terminal's reply.
                                strReceipt += receiptAddLine("DATE:" + DateTime.Now.ToString("yyyy-MM-dd"), "TIME:" + DateTime.Now.ToString("HH:mm"));

                                // A missing value leaves its side blank, and when both sides are
                                // blank receiptAddLine returns an empty string, so no line is
                                // printed.
                                strReceipt += receiptAddLine((!IsNullOrWhiteSpace(sale_ret1.batchNum) ? "BATCH:" + sale_ret1.batchNum: ""), (!IsNullOrWhiteSpace(sale_ret1.invoice) ? "INVOICE:" + sale_ret1.invoice : ""));
                                strReceipt += receiptAddLine((!IsNullOrWhiteSpace(sale_ret1.rrn) ? "RRN:" + sale_ret1.rrn : ""), (!IsNullOrWhiteSpace(sale_ret1.authCode) ? "AUTH:" + sale_ret1.authCode : ""));

                                if (sale_ret1.isApproved)
                                {
                                    // The amount is printed as the terminal's string, without any
                                    // local formatting.
                                    strReceipt += receiptAddLine("TOTAL:", sale_ret1.amt);
                                    strReceipt += receiptAddLine(sale_ret1.clientName, 'L');

                                    // The DCC block needs both isDCC and an indicator of exactly
                                    // "Y"; it adds blank lines before and after and one more line
                                    // below the last entry.
                                    if (sale_ret1.isDCC && sale_ret1.dcc.indicator == "Y")
                                    {
                                        strReceipt += Environment.NewLine;
                                        strReceipt += receiptAddLine("Exchange Rate: " + sale_ret1.dcc.exch, 'C');
                                        strReceipt += receiptAddLine("Markup: " + sale_ret1.dcc.markup, 'C');
                                        strReceipt += receiptAddLine("(Transaction Currency: " + sale_ret1.dcc.chca + ")", 'C');
                                        strReceipt += Environment.NewLine;
                                        strReceipt += receiptAddLine("[X]  " + sale_ret1.dcc.chta + " " + sale_ret1.dcc.chca, 'C');
                                        strReceipt += Environment.NewLine; //Extra line for signature
                                    }
                                }
                                else
                                {
                                    // A declined or failed reply still produces a receipt, showing
                                    // its code and description.
                                    strReceipt += receiptAddLine("TRANSACTION FAILED", 'L');
                                    strReceipt += receiptAddLine("[" + sale_ret1.code + "] " + sale_ret1.description, 'L');
                                }
                                strReceipt += Environment.NewLine; //Extra line for feeding
                                // The receipt goes out before the result is returned, so the
                                // callback runs before the caller sees the result.
                                SendReceipt(strReceipt);

                                return sale_ret1;  // <<<<<<<<<<<<<<<< success >>>>>>>>>>>>>>>
                            }
                            else
                            {
                                setLastError("Invalid Response Length.");
                            }
                        }
                        else
                        {
                            setLastError("Empty or Null Response.");
                        }
                    }

                    return new EcrRsp_Sale
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                }
                catch (Exception x1)
                {
                    SendDebugTrace("ECR performSale Exception: " + x1.Message);
                    setLastError("ECR performSale Exception: " + x1.Message);
                }
            }//try
            catch (Exception x0)
            {
                SendDebugTrace("ECR performSale General Exception: " + x0.Message);
                setLastError("ECR performSale General Exception: " + x0.Message);
            }

            return new EcrRsp_Sale
            {
                code = "xx",
                description = lastError,
                isApproved = false
            };
        } //performSale()
        /// <summary>
        /// Opens the port, runs performSale and closes the port; the separator line marks the start
        /// of each transaction in the trace.
        /// </summary>
        public EcrRsp_Sale Sale(string amount, string ecrReference, string ecrInvoice, int timeoutMS = 120 * 1000, bool fPingBefore = true)
        {
            try
            {
                SendDebugTrace("----------------------------------------------------------------------------------------------------");
                SendDebugTrace("ECR Sale, TO= " + timeoutMS + ", Amount= " + amount + ", ecrReference= " + ecrReference + ",ecrInvoice= " + ecrInvoice);
                if (!open())
                {
                    SendDebugTrace("ECR Sale: Open Failed [" + lastError + "]");
                    return new EcrRsp_Sale
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                }

                EcrRsp_Sale ret = performSale(amount, ecrReference, ecrInvoice, timeoutMS, fPingBefore);

                close();

                return ret;
            }
            catch (Exception x0)
            {
                SendDebugTrace("ECR Sale General Exception: " + x0.Message);
                setLastError("ECR Sale General Exception: " + x0.Message);
            }

            return new EcrRsp_Sale
            {
                code = "xx",
                description = lastError,
                isApproved = false
            };
        } //Sale()

        /// <summary>
        /// Sends a VOID request for an invoice and returns the parsed reply; no receipt is built.
        /// The invoice must parse as an int, but the request carries the original text, so "000123"
        /// is sent with its leading zeros.
        /// </summary>
        private EcrRsp_Void performVoid(string invoice, int timeoutMS = 120 * 1000, bool fPingBefore = true)
        {
            try
            {
                SendDebugTrace("ECR performVoid, TO= " + timeoutMS + ", invoice= " + invoice);
                if (gEcrConfig == null)
                {
                    setLastError("Invalid ECR Config");

                    return new EcrRsp_Void
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                }

                if (String.IsNullOrEmpty(gEcrConfig.Tid))
                {
                    setLastError("Invalid TID");

                    return new EcrRsp_Void
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                }

                if (String.IsNullOrEmpty(gEcrConfig.EcrCurrencyCode))
                {
                    setLastError("Invalid Currency");

                    return new EcrRsp_Void
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                }

                int inv = 0;
                if (String.IsNullOrEmpty(invoice) || !int.TryParse(invoice, out inv))
                {
                    setLastError("Invalid Invoice");

                    return new EcrRsp_Void
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                }

                if (fPingBefore)
                {
                    EcrRsp_StartSession start = startSession(10 * 1000);
                    if (!start.isApproved)
                    {
                        SendDebugTrace("ECR performVoid, Start Session Declined (" + start.code + ":" + start.description + ")");

                        return new EcrRsp_Void
                        {
                            code = start.code,
                            description = start.description,
                            isApproved = false
                        };
                    }
                } //if (fPingBefore)

                try
                {
                    EcrReq_Void void_req = new EcrReq_Void();
                    void_req.sendMirrorMsg = gEcrConfig.sendMirrorMsg;
                    void_req.tid = gEcrConfig.Tid;
                    void_req.mid = gEcrConfig.Mid;
                    void_req.key = gEcrConfig.MerchantSecureKey;
                    void_req.username = gEcrConfig.EcrTillerUserName;
                    void_req.fullname = gEcrConfig.EcrTillerFullName;
                    void_req.curr = gEcrConfig.EcrCurrencyCode;
                    void_req.printPosReceipt = gPrinterConfig.printPosReceipt;
                    void_req.datetime = DateTime.Now.ToString("yyyyMMddHHmmss");
                    void_req.inv = invoice;

                    string req = void_req.Serialize(Newtonsoft.Json.Formatting.Indented);
                    string strRsp = "";
                    ECR_RETVAL retVal = ECR_RETVAL.ECR_ERROR;

                    int attempt = 0;
                    while (attempt < 3)
                    {
                        // Same resend cycle as the other requests: up to three exchanges, with a
                        // close and reopen after each failure.
                        retVal = Send("Void", timeoutMS, req, out strRsp);
                        if (retVal != ECR_RETVAL.ECR_OK)
                        {
                            //invalid response or not responce
                            close();
                            if (open())
                                ; //continue
                            else
                                break;
                        }
                        else
                        {
                            break;
                        }
                        attempt++;
                    }

                    if (retVal == ECR_RETVAL.ECR_OK)
                    {
                        SendDebugTrace("performVoid.rsp: " + strRsp);
                        if (!IsNullOrWhiteSpace(strRsp))
                        {
                            if (strRsp.Length >= 12)
                            {
                                strRsp = ApexUtils.DisplayAscii(strRsp.Substring(8, strRsp.Length - 12));

                                EcrRsp_Void void_ret1;
                                void_ret1 = EcrRsp_Void.Deserialize(strRsp);
                                SendDebugTrace("Void.rsp: " + void_ret1.Serialize(Newtonsoft.Json.Formatting.Indented));
                                void_ret1.jsonData = strRsp;

                                return void_ret1;  // <<<<<<<<<<<<<<<< success >>>>>>>>>>>>>>>
                            }
                            else
                            {
                                setLastError("Invalid Response Length.");
                            }
                        }
                        else
                        {
                            setLastError("Empty or Null Response.");
                        }
                    }

                    return new EcrRsp_Void
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                }
                catch (Exception x1)
                {
                    SendDebugTrace("ECR performVoid Exception: " + x1.Message);
                    setLastError("ECR performVoid Exception: " + x1.Message);
                }
            }//try
            catch (Exception x0)
            {
                SendDebugTrace("ECR performVoid General Exception: " + x0.Message);
                setLastError("ECR performVoid General Exception: " + x0.Message);
            }

            return new EcrRsp_Void
            {
                code = "xx",
                description = lastError,
                isApproved = false
            };
        } //performVoid()
        /// <summary>
        /// Opens the port, runs performVoid and closes the port.
        /// </summary>
        public EcrRsp_Void Void(string invoice, int timeoutMS = 120 * 1000, bool fPingBefore = true)
        {
            try
            {
                SendDebugTrace("----------------------------------------------------------------------------------------------------");
                SendDebugTrace("ECR Void, TO= " + timeoutMS + ", invoice= " + invoice);
                if (!open())
                {
                    SendDebugTrace("ECR Void: Open Failed [" + lastError + "]");
                    return new EcrRsp_Void
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                }

                EcrRsp_Void ret = performVoid(invoice, timeoutMS, fPingBefore);

                close();

                return ret;
            }
            catch (Exception x0)
            {
                SendDebugTrace("ECR Void General Exception: " + x0.Message);
                setLastError("ECR Void General Exception: " + x0.Message);
            }

            return new EcrRsp_Void
            {
                code = "xx",
                description = lastError,
                isApproved = false
            };
        } //Void()

        /// <summary>
        /// Sends a REFUND request and builds the same kind of receipt as performSale, with the
        /// heading "REFUND". The configuration, currency and amount checks match performSale.
        /// </summary>
        private EcrRsp_Refund performRefund(string amount, string ecrReference, string ecrInvoice, int timeoutMS = 120 * 1000, bool fPingBefore = true)
        {
            try
            {
                SendDebugTrace("ECR performRefund, TO= " + timeoutMS + ", Amount= " + amount + ", ecrReference= " + ecrReference + ",ecrInvoice= " + ecrInvoice);
                if (gEcrConfig == null)
                {
                    setLastError("Invalid ECR Config");

                    return new EcrRsp_Refund
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                }

                if (String.IsNullOrEmpty(gEcrConfig.Tid))
                {
                    setLastError("Invalid TID");

                    return new EcrRsp_Refund
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                }

                if (String.IsNullOrEmpty(gEcrConfig.EcrCurrencyCode))
                {
                    setLastError("Invalid Currency");

                    return new EcrRsp_Refund
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                }

                decimal amt = 0;
                // Same culture-dependent decimal parse as in performSale; the value is sent with
                // three decimals.
                if (String.IsNullOrEmpty(amount) || !decimal.TryParse(amount, out amt))
                {
                    setLastError("Invalid Amount [" + amount + "]");

                    return new EcrRsp_Refund
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                }

                if (fPingBefore)
                {
                    EcrRsp_StartSession start = startSession(10 * 1000);
                    if (!start.isApproved)
                    {
                        SendDebugTrace("ECR performRefund, Start Session Declined (" + start.code + ":" + start.description + ")");

                        return new EcrRsp_Refund
                        {
                            code = start.code,
                            description = start.description,
                            isApproved = false
                        };
                    }
                } //if (fPingBefore)

                try
                {
                    EcrReq_Refund ref_req = new EcrReq_Refund();
                    ref_req.sendMirrorMsg = gEcrConfig.sendMirrorMsg;
                    ref_req.tid = gEcrConfig.Tid;
                    ref_req.mid = gEcrConfig.Mid;
                    ref_req.key = gEcrConfig.MerchantSecureKey;
                    ref_req.printPosReceipt = gPrinterConfig.printPosReceipt;
                    ref_req.datetime = DateTime.Now.ToString("yyyyMMddHHmmss");
                    ref_req.amt = amt;
                    ref_req.username = gEcrConfig.EcrTillerUserName;
                    ref_req.fullname = gEcrConfig.EcrTillerFullName;
                    ref_req.curr = gEcrConfig.EcrCurrencyCode;
                    ref_req.inv = ecrInvoice;
                    ref_req.@ref = ecrReference;

                    string req = ref_req.Serialize(Newtonsoft.Json.Formatting.Indented);
                    string strRsp = "";
                    ECR_RETVAL retVal = ECR_RETVAL.ECR_ERROR;

                    int attempt = 0;
                    while (attempt < 3)
                    {
                        retVal = Send("Refund", timeoutMS, req, out strRsp);
                        if (retVal != ECR_RETVAL.ECR_OK)
                        {
                            //invalid response or not responce
                            close();
                            if (open())
                                ; //continue
                            else
                                break;
                        }
                        else
                        {
                            break;
                        }
                        attempt++;
                    }

                    if (retVal == ECR_RETVAL.ECR_OK)
                    {
                        SendDebugTrace("Refund.rsp: " + strRsp);
                        if (!IsNullOrWhiteSpace(strRsp))
                        {
                            if (strRsp.Length >= 12)
                            {
                                strRsp = ApexUtils.DisplayAscii(strRsp.Substring(8, strRsp.Length - 12));

                                EcrRsp_Refund ref_ret1;
                                ref_ret1 = EcrRsp_Refund.Deserialize(strRsp);
                                SendDebugTrace("Refund.rsp: " + ref_ret1.Serialize(Newtonsoft.Json.Formatting.Indented));
                                ref_ret1.jsonData = strRsp;

                                string strReceipt = "";
                                strReceipt += receiptAddLine("MERCHANT ID:", ref_ret1.hostMid);
                                strReceipt += receiptAddLine("TERMINAL ID:", ref_ret1.hostTid);
                                strReceipt += receiptAddLine("SERIAL NUM.:", ref_ret1.serial);

                                strReceipt += receiptAddLine("REFUND", 'L');
                                strReceipt += receiptAddLine(ref_ret1.issuerName, 'L');
                                strReceipt += receiptAddLine(ref_ret1.pan, 'L');
                                // The EMV lines again depend only on card slots 3 and 4.
                                if (ref_ret1.cardSlot == 3 || ref_ret1.cardSlot == 4)
                                    strReceipt += receiptAddLine("AID:" + ref_ret1.emv.aid, 'L');
                                if (ref_ret1.cardSlot == 3 || ref_ret1.cardSlot == 4)
                                    strReceipt += receiptAddLine("TVR:" + ref_ret1.emv.tvr, ref_ret1.emv.appName);

                                strReceipt += receiptAddLine("DATE:" + DateTime.Now.ToString("yyyy-MM-dd"), "TIME:" + DateTime.Now.ToString("HH:mm"));

                                strReceipt += receiptAddLine((!IsNullOrWhiteSpace(ref_ret1.batchNum) ? "BATCH:" + ref_ret1.batchNum : ""), (!IsNullOrWhiteSpace(ref_ret1.invoice) ? "INVOICE:" + ref_ret1.invoice : ""));
                                strReceipt += receiptAddLine((!IsNullOrWhiteSpace(ref_ret1.rrn) ? "RRN:" + ref_ret1.rrn : ""), (!IsNullOrWhiteSpace(ref_ret1.authCode) ? "AUTH:" + ref_ret1.authCode : ""));

                                if (ref_ret1.isApproved)
                                {
                                    strReceipt += receiptAddLine("TOTAL:", ref_ret1.amt);
                                    strReceipt += receiptAddLine(ref_ret1.clientName, 'L');

                                    if (ref_ret1.isDCC && ref_ret1.dcc.indicator == "Y")
                                    {
                                        strReceipt += Environment.NewLine;
                                        strReceipt += receiptAddLine("Exchange Rate: " + ref_ret1.dcc.exch, 'C');
                                        strReceipt += receiptAddLine("Markup: " + ref_ret1.dcc.markup, 'C');
                                        strReceipt += receiptAddLine("(Transaction Currency: " + ref_ret1.dcc.chca + ")", 'C');
                                        strReceipt += Environment.NewLine;
                                        strReceipt += receiptAddLine("[X]  " + ref_ret1.dcc.chta + " " + ref_ret1.dcc.chca, 'C');
                                        strReceipt += Environment.NewLine; //Extra line for signature
                                    }
                                }
                                else
                                {
                                    strReceipt += receiptAddLine("TRANSACTION FAILED", 'L');
                                    strReceipt += receiptAddLine("[" + ref_ret1.code + "] " + ref_ret1.description, 'L');
                                }
                                strReceipt += Environment.NewLine; //Extra line for feeding
                                // Like the sale receipt, this one goes to the callback for
                                // approved and declined replies alike.
                                SendReceipt(strReceipt);
                                return ref_ret1;  // <<<<<<<<<<<<<<<< success >>>>>>>>>>>>>>>
                            }
                            else
                            {
                                setLastError("Invalid Response Length.");
                            }
                        }
                        else
                        {
                            setLastError("Empty or Null Response.");
                        }
                    }

                    return new EcrRsp_Refund
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                }
                catch (Exception x1)
                {
                    SendDebugTrace("ECR performRefund Exception: " + x1.Message);
                    setLastError("ECR performRefund Exception: " + x1.Message);
                }
            }//try
            catch (Exception x0)
            {
                SendDebugTrace("ECR performRefund General Exception: " + x0.Message);
                setLastError("ECR performRefund General Exception: " + x0.Message);
            }

            return new EcrRsp_Refund
            {
                code = "xx",
                description = lastError,
                isApproved = false
            };
        } //performRefund()
        /// <summary>
        /// Opens the port, runs performRefund and closes the port.
        /// </summary>
        public EcrRsp_Refund Refund(string amount, string ecrReference, string ecrInvoice, int timeoutMS = 120 * 1000, bool fPingBefore = true)
        {
            try
            {
                SendDebugTrace("----------------------------------------------------------------------------------------------------");
                SendDebugTrace("ECR Refund, TO= " + timeoutMS + ", Amount= " + amount + ", ecrReference= " + ecrReference + ",ecrInvoice= " + ecrInvoice);
                if (!open())
                {
                    SendDebugTrace("ECR Refund: Open Failed [" + lastError + "]");
                    return new EcrRsp_Refund
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                }

                EcrRsp_Refund ret = performRefund(amount, ecrReference, ecrInvoice, timeoutMS, fPingBefore);

                close();

                return ret;
            }
            catch (Exception x0)
            {
                SendDebugTrace("ECR Refund General Exception: " + x0.Message);
                setLastError("ECR Refund General Exception: " + x0.Message);
            }

            return new EcrRsp_Refund
            {
                code = "xx",
                description = lastError,
                isApproved = false
            };
        } //Refund()

        /// <summary>
        /// Sends a SETTLE request and returns the parsed reply; the default timeout is 180 s,
        /// longer than the 120 s of the other requests. Unlike the sale checks there is no currency
        /// check, and a null or blank acquirerName is sent as an empty host name.
        /// </summary>
        private EcrRsp_Settle performSettle(string acquirerName = null, int timeoutMS = 180 * 1000, bool fPingBefore = true)
        {
            try
            {
                SendDebugTrace("ECR performSettle, TO= " + timeoutMS + ", acquirerName= " + acquirerName) ;
                if (gEcrConfig == null)
                {
                    setLastError("Invalid ECR Config");

                    return new EcrRsp_Settle
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                }

                if (String.IsNullOrEmpty(gEcrConfig.Tid))
                {
                    setLastError("Invalid TID");

                    return new EcrRsp_Settle
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                }

                if (fPingBefore)
                {
                    EcrRsp_StartSession start = startSession(10 * 1000);
                    if (!start.isApproved)
                    {
                        SendDebugTrace("ECR performSettle, Start Session Declined (" + start.code + ":" + start.description + ")");

                        return new EcrRsp_Settle
                        {
                            code = start.code,
                            description = start.description,
                            isApproved = false
                        };
                    }
                } //if (fPingBefore)

                try
                {
                    EcrReq_Settle sett_req = new EcrReq_Settle();
                    sett_req.sendMirrorMsg = gEcrConfig.sendMirrorMsg;
                    sett_req.tid = gEcrConfig.Tid;
                    sett_req.mid = gEcrConfig.Mid;
                    sett_req.key = gEcrConfig.MerchantSecureKey;
                    sett_req.username = gEcrConfig.EcrTillerUserName;
                    sett_req.fullname = gEcrConfig.EcrTillerFullName;
                    sett_req.curr = gEcrConfig.EcrCurrencyCode;
                    sett_req.printPosReceipt = gPrinterConfig.printPosReceipt;
                    sett_req.datetime = DateTime.Now.ToString("yyyyMMddHHmmss");
                    // A null or blank name is sent as an empty hostName rather than left out of
                    // the JSON.
                    if (IsNullOrWhiteSpace(acquirerName))
                    {
                        acquirerName = "";
                    }
                    sett_req.hostName = acquirerName;

                    string req = sett_req.Serialize(Newtonsoft.Json.Formatting.Indented);
                    string strRsp = "";
                    ECR_RETVAL retVal = ECR_RETVAL.ECR_ERROR;

                    int attempt = 0;
                    while (attempt < 3)
                    {
                        // Same resend cycle as the other requests.
                        retVal = Send("Settle", timeoutMS, req, out strRsp);
                        if (retVal != ECR_RETVAL.ECR_OK)
                        {
                            //invalid response or not responce
                            close();
                            if (open())
                                ; //continue
                            else
                                break;
                        }
                        else
                        {
                            break;
                        }
                        attempt++;
                    }

                    if (retVal == ECR_RETVAL.ECR_OK)
                    {
                        SendDebugTrace("performSettle.rsp: " + strRsp);
                        if (!IsNullOrWhiteSpace(strRsp))
                        {
                            if (strRsp.Length >= 12)
                            {
                                strRsp = ApexUtils.DisplayAscii(strRsp.Substring(8, strRsp.Length - 12));

                                EcrRsp_Settle sett_ret1;
                                sett_ret1 = EcrRsp_Settle.Deserialize(strRsp);
                                SendDebugTrace("Settle.rsp: " + sett_ret1.Serialize(Newtonsoft.Json.Formatting.Indented));
                                sett_ret1.jsonData = strRsp;

                                return sett_ret1;  // <<<<<<<<<<<<<<<< success >>>>>>>>>>>>>>>
                            }
                            else
                            {
                                setLastError("Invalid Response Length.");
                            }
                        }
                        else
                        {
                            setLastError("Empty or Null Response.");
                        }
                    }

                    return new EcrRsp_Settle
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                }
                catch (Exception x1)
                {
                    SendDebugTrace("ECR performSettle Exception: " + x1.Message);
                    setLastError("ECR performSettle Exception: " + x1.Message);
                }
            }//try
            catch (Exception x0)
            {
                SendDebugTrace("ECR performSettle General Exception: " + x0.Message);
                setLastError("ECR performSettle General Exception: " + x0.Message);
            }

            return new EcrRsp_Settle
            {
                code = "xx",
                description = lastError,
                isApproved = false
            };
        } //performSettle()
        /// <summary>
        /// Opens the port, runs performSettle and closes the port.
        /// </summary>
        public EcrRsp_Settle Settle(string acquirerName = null, int timeoutMS = 180 * 1000, bool fPingBefore = true)
        {
            try
            {
                SendDebugTrace("----------------------------------------------------------------------------------------------------");
                SendDebugTrace("ECR Settle, TO= " + timeoutMS + ", acquirerName= " + acquirerName);
                if (!open())
                {
                    SendDebugTrace("ECR Settle: Open Failed [" + lastError + "]");
                    return new EcrRsp_Settle
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                }

                EcrRsp_Settle ret = performSettle(acquirerName, timeoutMS, fPingBefore);

                close();

                return ret;
            }
            catch (Exception x0)
            {
                SendDebugTrace("ECR Settle General Exception: " + x0.Message);
                setLastError("ECR Settle General Exception: " + x0.Message);
            }

            return new EcrRsp_Settle
            {
                code = "xx",
                description = lastError,
                isApproved = false
            };
        } //Settle()
        
        /// <summary>
        /// Sends a LAST_TXN_STATUS request carrying the ECR reference and returns the parsed reply
        /// with jsonData set; LastTxnType then works from that result. There is no currency check
        /// here.
        /// </summary>
        private EcrRsp_LastTxnStatus performLastTxnStatus(string ecrReference, int timeoutMS = 120 * 1000, bool fPingBefore = true)
        {
            try
            {
                SendDebugTrace("ECR performLastTxnStatus, TO= " + timeoutMS + ", ecrReference= " + ecrReference);
                if (gEcrConfig == null)
                {
                    setLastError("Invalid ECR Config");

                    return new EcrRsp_LastTxnStatus
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                }

                if (String.IsNullOrEmpty(gEcrConfig.Tid))
                {
                    setLastError("Invalid TID");

                    return new EcrRsp_LastTxnStatus
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                }


                if (fPingBefore)
                {
                    EcrRsp_StartSession start = startSession(10 * 1000);
                    if (!start.isApproved)
                    {
                        SendDebugTrace("ECR performLastTxnStatus, Start Session Declined (" + start.code + ":" + start.description + ")");

                        return new EcrRsp_LastTxnStatus
                        {
                            code = start.code,
                            description = start.description,
                            isApproved = false
                        };
                    }
                } //if (fPingBefore)

                try
                {
                    EcrReq_LastTxnStatus Lst_req = new EcrReq_LastTxnStatus();
                    Lst_req.sendMirrorMsg = gEcrConfig.sendMirrorMsg;
                    Lst_req.tid = gEcrConfig.Tid;
                    Lst_req.mid = gEcrConfig.Mid;
                    Lst_req.key = gEcrConfig.MerchantSecureKey;
                    Lst_req.printPosReceipt = gPrinterConfig.printPosReceipt;
                    Lst_req.datetime = DateTime.Now.ToString("yyyyMMddHHmmss");
                    Lst_req.username = gEcrConfig.EcrTillerUserName;
                    Lst_req.fullname = gEcrConfig.EcrTillerFullName;
                    Lst_req.curr = gEcrConfig.EcrCurrencyCode;
                    Lst_req.@ref = ecrReference;

                    string req = Lst_req.Serialize(Newtonsoft.Json.Formatting.Indented);
                    string strRsp = "";
                    ECR_RETVAL retVal = ECR_RETVAL.ECR_ERROR;

                    int attempt = 0;
                    while (attempt < 3)
                    {
                        retVal = Send("LastTxnStatus", timeoutMS, req, out strRsp);
                        if (retVal != ECR_RETVAL.ECR_OK)
                        {
                            //invalid response or not responce
                            close();
                            if (open())
                                ; //continue
                            else
                                break;
                        }
                        else
                        {
                            break;
                        }
                        attempt++;
                    }

                    if (retVal == ECR_RETVAL.ECR_OK)
                    {
                        SendDebugTrace("LastTxnStatus.rsp: " + strRsp);
                        if (!IsNullOrWhiteSpace(strRsp))
                        {
                            if (strRsp.Length >= 12)
                            {
                                strRsp = ApexUtils.DisplayAscii(strRsp.Substring(8, strRsp.Length - 12));
                                SendDebugTrace("LastTxnStatus.rsp: " + strRsp);

                                EcrRsp_LastTxnStatus lst_ret1;
                                lst_ret1 = EcrRsp_LastTxnStatus.Deserialize(strRsp);
                                // jsonData is set only on a parsed reply, and LastTxnType relies
                                // on that: locally built failure results keep an empty jsonData
                                // and map to Unknown.
                                lst_ret1.jsonData = strRsp;
                                SendDebugTrace("LastTxnStatus.rsp: " + lst_ret1.Serialize(Newtonsoft.Json.Formatting.Indented));

                                return lst_ret1;  // <<<<<<<<<<<<<<<< success >>>>>>>>>>>>>>>
                            }
                            else
                            {
                                setLastError("Invalid Response Length.");
                            }
                        }
                        else
                        {
                            setLastError("Empty or Null Response.");
                        }
                    }

                    return new EcrRsp_LastTxnStatus
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                }
                catch (Exception x1)
                {
                    SendDebugTrace("ECR performLastTxnStatus Exception: " + x1.Message);
                    setLastError("ECR performLastTxnStatus Exception: " + x1.Message);
                }
            }//try
            catch (Exception x0)
            {
                SendDebugTrace("ECR performSale General Exception: " + x0.Message);
                setLastError("ECR performSale General Exception: " + x0.Message);
            }

            return new EcrRsp_LastTxnStatus
            {
                code = "xx",
                description = lastError,
                isApproved = false
            };
        } //performLastTxnStatus()
        /// <summary>
        /// Opens the port, runs performLastTxnStatus and closes the port.
        /// </summary>
        public EcrRsp_LastTxnStatus LastTxnStatus(string ecrReference, int timeoutMS = 120 * 1000, bool fPingBefore = true)
        {
            try
            {
                SendDebugTrace("----------------------------------------------------------------------------------------------------");
                SendDebugTrace("ECR LastTxnStatus, TO= " + timeoutMS +  ", ecrReference= " + ecrReference);
                if (!open())
                {
                    SendDebugTrace("ECR LastTxnStatus: Open Failed [" + lastError + "]");
                    return new EcrRsp_LastTxnStatus
                    {
                        code = "xx",
                        description = lastError,
                        isApproved = false
                    };
                }

                EcrRsp_LastTxnStatus ret = performLastTxnStatus(ecrReference, timeoutMS, fPingBefore);

                close();

                return ret;
            }
            catch (Exception x0)
            {
                SendDebugTrace("ECR LastTxnStatus General Exception: " + x0.Message);
                setLastError("ECR LastTxnStatus General Exception: " + x0.Message);
            }

            return new EcrRsp_LastTxnStatus
            {
                code = "xx",
                description = lastError,
                isApproved = false
            };
        } //LastTxnStatus()
        
        /// <summary>
        /// Turns a status result into a transaction type: null or a result without jsonData (any
        /// locally built failure) gives Unknown, a voided transaction gives VOID whatever its msg,
        /// and otherwise the msg from the reply is returned.
        /// </summary>
        public Ecr_Txns LastTxnType(EcrRsp_LastTxnStatus rsp)
        {
            try
            {
                if (rsp == null)
                {
                    SendDebugTrace("ECR LastTxnType EcrRsp_LastTxnStatus is NULL");
                    setLastError("ECR LastTxnType EcrRsp_LastTxnStatus is NULL");
                    return Ecr_Txns.Unknown; // <<<<<<<<<<<<<<<< failed >>>>>>>>>>>>>>>
                }
                if (string.IsNullOrWhiteSpace(rsp.jsonData))
                {
                    SendDebugTrace("ECR LastTxnType jsonData is NULL");
                    setLastError("ECR LastTxnType jsonData is NULL");
                    return Ecr_Txns.Unknown; // <<<<<<<<<<<<<<<< failed >>>>>>>>>>>>>>>
                }
                // isVoided is checked before msg, so a voided sale reports VOID rather than SALE.
                if (rsp.isVoided)
                {
                    return Ecr_Txns.VOID; // <<<<<<<<<<<<<<<< success >>>>>>>>>>>>>>>
                }
                return rsp.msg; // <<<<<<<<<<<<<<<< success >>>>>>>>>>>>>>>
            }
            catch (Exception x0)
            {
                SendDebugTrace("ECR LastTxnType General Exception: " + x0.Message);
                setLastError("ECR LastTxnType General Exception: " + x0.Message);
            }
            return Ecr_Txns.Unknown; // <<<<<<<<<<<<<<<< failed >>>>>>>>>>>>>>>
        } //LastTxnType()

        /// <summary>
        /// Hex and byte helpers. Frames are built as bytes and logged and parsed as uppercase hex
        /// text, two characters per byte.
        /// </summary>
        private class ApexUtils
        {
            /// <summary>
            /// Two uppercase hex digits per byte; null gives an empty string.
            /// </summary>
            public static string ByteArrayToString(byte[] ba)
            {
                if (ba == null)
                    return "";

                StringBuilder hex = new StringBuilder(ba.Length * 2);
                foreach (byte b in ba)
                    hex.AppendFormat("{0:X2}", b);
                return hex.ToString();
            }//public static string ByteArrayToString(byte[] ba)

            /// <summary>
            /// Converts each character to its 2-character hex code
            /// </summary>
            /// <param name="str"></param>
            /// <returns></returns>
            public static string StringToAsciiString(string str)
            {
                string rets = "";

                for (int i = 0; i < str.Length; i++)
                {
                    byte b = (byte)str[i];
                    // The cast keeps the low 8 bits of each character, and PadLeft makes
                    // single-digit values two characters, so a character with code 10 becomes
                    // "0A".
                    rets += b.ToString("X").PadLeft(2, '0');
                }

                return rets;
            }//public static string StringToAsciiString(string str)

            /// <summary>
            /// This converts UInt16 value to hexstring of 2 byte data length (ecah byte is represented by 2 hex characters) 
            /// </summary>
            /// <param name="_short">value to convert</param>
            /// <returns>hexstring converted from UInt16</returns>
            public static string ShortString(UInt16 _short)
            {
                StringBuilder hex = new StringBuilder(4);
                // The high byte comes first; 300 (0x012C) gives hbyte 0x01 and lbyte 0x2C, so the
                // result is "012C".
                byte hbyte = (byte)(_short >> 8 & 0xff);
                byte lbyte = (byte)(_short & 0xff);
                hex.AppendFormat("{0:X2}", hbyte);
                hex.AppendFormat("{0:X2}", lbyte);
                return hex.ToString();
            }//public static string ShortString(UInt16 _short)


            /// <summary>
            /// Converts hexstring to byte array
            /// </summary>
            /// <param name="str"> input hexstring</param>
            /// <returns>byte array</returns>
            public static byte[] HexStringToByteArray(string str)
            {
                try
                {
                    str = str.Replace(" ", "");
                    System.Collections.ArrayList ar = new System.Collections.ArrayList();
                    byte b = 0x00;
                    byte c = 0x00;
                    byte d = 0x00;
                    // Lowercasing lets "AB" and "ab" convert alike; spaces were removed above, so
                    // "02 01" and "0201" give the same bytes.
                    byte[] sbytes = System.Text.Encoding.ASCII.GetBytes(str.ToLower());
                    for (int i = 0; i < sbytes.Length; i += 2)
                    {
                        // Characters are taken in pairs; an odd last character becomes a high
                        // nibble with a zero low nibble, so "abc" gives 0xAB 0xC0.
                        if (i + 2 <= sbytes.Length)
                        {
                            c = sbytes[i];
                            d = sbytes[i + 1];
                        }
                        else if (i + 1 <= sbytes.Length)
                        {
                            c = sbytes[i];
                            d = 0;
                        }
                        else
                        {
                            c = 0;
                            d = 0;
                        }
                        if (c > 32)
                            c = (byte)(c - (Char.IsDigit((char)c) == false ? 87 : 48));
                        if (d > 32)
                            d = (byte)(d - (Char.IsDigit((char)d) == false ? 87 : 48));
                        // The first character of the pair becomes the high nibble.
                        b = (byte)(d | (c << 4));
                        ar.Add(b);
                    }
                    return (byte[])ar.ToArray(typeof(byte));
                }
                catch (Exception)
                {

                    throw;
                }
            }//public static byte[] HexStringToByteArray(string str)

            /// <summary>
            /// Characters go to hex and back to bytes, so "AB" becomes "4142" and then 0x41 0x42.
            /// </summary>
            public static byte[] StringToAsciiBytes(string str)
            {
                return HexStringToByteArray(StringToAsciiString(str));
            }//public static byte[] StringToAsciiBytes(string str)

            /// <summary>
            /// Converts only the first len bytes, which lets callers format the filled part of a
            /// larger read buffer; len must not exceed the array length.
            /// </summary>
            public static string ByteArrayToString(byte[] ba, int len)
            {
                StringBuilder hex = new StringBuilder(len * 2);
                for (int i = 0; i < len; i++)
                    hex.AppendFormat("{0:X2}", ba[i]);
                return hex.ToString();
            }//public static string ByteArrayToString(byte[] ba, int len)

            /// <summary>
            /// Turns hex text back into characters one byte each, without replacing control bytes.
            /// </summary>
            public static string AsciiToString(string str)
            {
                str = str.Replace(" ", "");
                string rets = "";
                byte[] ba = ApexUtils.HexStringToByteArray(str);
                foreach (byte b in ba)
                {
                    rets = rets + Convert.ToChar(b);
                }
                return rets;
            }//public static string AsciiToString(string str)

            /// <summary>
            /// Like AsciiToString, but bytes below 0x20 become '.', so "024103" gives ".A."; the
            /// same output feeds both the trace display and the JSON parsing of response payloads.
            /// </summary>
            public static string DisplayAscii(string str)
            {
                str = str.Replace(" ", "");
                string rets = "";
                byte[] ba = ApexUtils.HexStringToByteArray(str);
                foreach (byte b in ba)
                {
                    if(b<0x20)
                        rets = rets + ".";
                    else
                        rets = rets + Convert.ToChar(b);
                }
                return rets;
            }//public static string DisplayAscii(string str)

            /// <summary>
            /// Builds a fixed-point format with dp zeros after the point: dp 0 gives "0", dp 3
            /// gives "0.000", so 12.5 formats as "12.500" and 1.23456 as "1.235".
            /// </summary>
            public static string AmountDecimalToString(decimal amt, int dp)
            {
                string fmt = "";
                if (dp == 0)
                {
                    fmt = "0";
                }
                else
                {
                    fmt = "0." + fmt.PadLeft(dp,'0');
                }

                return amt.ToString(fmt);
            } //amountDecimalToString()

        } //class ApexUtils
        /// <summary>
        /// Writes decimal values with a fixed number of decimals during serialization; every
        /// serializer setting in this class creates it with 3.
        /// </summary>
        private class DecimalFormatJsonConverter : JsonConverter
        {
            private readonly int _numberOfDecimals;

              public DecimalFormatJsonConverter(int numberOfDecimals)
            {
                _numberOfDecimals = numberOfDecimals;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var val = (decimal)value;

                string valStr = ApexUtils.AmountDecimalToString(val, _numberOfDecimals);
                // The formatted text is parsed back to a decimal so the JSON gets a number, not a
                // quoted string, and a decimal parsed from "12.500" keeps its trailing zeros when
                // written.
                writer.WriteValue(decimal.Parse(valStr));
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new NotImplementedException("Unnecessary because CanRead is false. The type will skip the converter.");
            }

            /// <summary>
            /// With CanRead false the serializer never calls ReadJson, so decimals in responses,
            /// such as the discount values, are read normally.
            /// </summary>
            public override bool CanRead
            {
                get { return false; }
            }

            /// <summary>
            /// Only plain decimal matches; a nullable decimal would not use this converter.
            /// </summary>
            public override bool CanConvert(Type objectType)
            {
                return (objectType == typeof(decimal));
            }
        } //private class DecimalFormatJsonConverter : JsonConverter
        #region COMMON CLS
        /// <summary>
        /// Fields every request carries; each subclass passes its own transaction code to the
        /// constructor. The datetime set here is overwritten by the perform methods just before
        /// serializing.
        /// </summary>
        public class EcrReq_Common
        {
            public string tid { get; set; }
            public string mid { get; set; }
            public Ecr_Txns msg { get; set; }
            public string key { get; set; }
            public string datetime { get; set; }
            public string username { get; set; }
            public string fullname { get; set; }
            public string @ref { get; set; }
            public string curr { get; set; }
            public string sendMirrorMsg { get; set; }
            /// <summary>
            /// An int copied from the printer configuration into every transaction request.
            /// </summary>
            public int printPosReceipt { get; set; }

            public EcrReq_Common(Ecr_Txns msgId)
            {
                tid = "";
                mid = "";
                msg = msgId;
                key = "";
                datetime = DateTime.Now.ToString("yyyyMMddHHmmss");
                username = "";
                fullname = "";
                @ref = "";
                curr = "";
                sendMirrorMsg = "";
                printPosReceipt = 0;
            }
        } // class EcrReq_Common
        /// <summary>
        /// Fields every response carries. The defaults remain when the terminal's JSON leaves a
        /// field out, so a reply without a code keeps "??", while locally built failures use "xx".
        /// jsonData is filled in by the perform methods after parsing.
        /// </summary>
        public class EcrRsp_Common
        {
            public string ecrRef { get; set; }
            public Ecr_Txns msg { get; set; }
            public string code { get; set; }
            public string description { get; set; }
            public bool isApproved { get; set; }
            public bool isReversal { get; set; }
            public bool isVoided { get; set; }
            public bool isOffline { get; set; }
            public string jsonData { get; set; }

            public EcrRsp_Common()
            {
                ecrRef = "";
                msg = Ecr_Txns.Unknown;
                code = "??";
                description = "";
                isApproved = false;
                isReversal = false;
                isVoided = false;
                isOffline = false;
                jsonData = "";
            }
            /// <summary>
            /// StringEnumConverter lets msg be read from the names the terminal sends; the decimal
            /// converter has no effect on reading.
            /// </summary>
            public static EcrRsp_Common Deserialize(string json)
            {
                return JsonConvert.DeserializeObject<EcrRsp_Common>(json, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            /// <summary>
            /// Compact JSON; the perform methods use the indented overload below for their traces.
            /// </summary>
            public string Serialize()
            {
                return JsonConvert.SerializeObject(this, Formatting.None, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public string Serialize(Formatting frmt)
            {
                return JsonConvert.SerializeObject(this, frmt, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
        } // class EcrRsp_Common
        #endregion

        #region MSG_MIRRORING
        /// <summary>
        /// A screen message from the terminal during an exchange; Send passes title and text to the
        /// mirroring callback.
        /// </summary>
        public class EcrRsp_MirroringMsg : EcrRsp_Common
        {
            public string title { get; set; }
            public string text { get; set; }

            public EcrRsp_MirroringMsg()
            {
                title = "";
                text = "";
            }
            /// <summary>
            /// The static new hides the base Deserialize, so calling it through this class returns
            /// the derived type with title and text filled.
            /// </summary>
            public static new EcrRsp_MirroringMsg Deserialize(string json)
            {
                return JsonConvert.DeserializeObject<EcrRsp_MirroringMsg>(json, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public new string Serialize()
            {
                return JsonConvert.SerializeObject(this, Formatting.None, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public new string Serialize(Formatting frmt)
            {
                return JsonConvert.SerializeObject(this, frmt, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
        } // class EcrRsp_MirroringMsg
        #endregion

        #region DISCOUNT INQUIRY
        /// <summary>
        /// The DISCOUNT request; amt is written with three decimals by DecimalFormatJsonConverter.
        /// </summary>
        public class EcrReq_Discount : EcrReq_Common
        {
            /// <summary>
            /// This new property hides the base curr, so assignments made through an
            /// EcrReq_Discount reference go to this property and the base one keeps its empty
            /// default.
            /// </summary>
            public new string curr { get; set; }
            public decimal amt { get; set; }
            public string inv { get; set; }

            public EcrReq_Discount() : base(Ecr_Txns.DISCOUNT)
            {
                curr = "";
                amt = 0;
                inv = "";
            }
            public static EcrReq_Discount Deserialize(string json)
            {
                return JsonConvert.DeserializeObject<EcrReq_Discount>(json, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public string Serialize()
            {
                return JsonConvert.SerializeObject(this, Formatting.None, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public string Serialize(Formatting frmt)
            {
                return JsonConvert.SerializeObject(this, frmt, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
        } // class EcrReq_Discount
        /// <summary>
        /// Reply to a discount request; amt is kept as the terminal's string, while disc_amt and
        /// disc_perc are parsed as decimals.
        /// </summary>
        public class EcrRsp_Discount : EcrRsp_Common
        {
            public int cardSlot { get; set; }
            public string pan { get; set; }
            public string cardType { get; set; }
            public int cvmType { get; set; }
            public string serial { get; set; }
            public string hostTid { get; set; }
            public string hostMid { get; set; }
            public string amt { get; set; }
            public decimal disc_amt { get; set; }
            public decimal disc_perc { get; set; }

            public EcrRsp_Discount()
            {
                cardSlot = 0;
                pan = "";
                cardType = "U";
                cvmType = 0;
                serial = "";
                hostTid = "";
                hostMid = "";
                amt = "";
                disc_amt = 0;
                disc_perc = 0;
            }
            public static new EcrRsp_Discount Deserialize(string json)
            {
                return JsonConvert.DeserializeObject<EcrRsp_Discount>(json, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public new string Serialize()
            {
                return JsonConvert.SerializeObject(this, Formatting.None, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public new string Serialize(Formatting frmt)
            {
                return JsonConvert.SerializeObject(this, frmt, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
        } // class EcrRsp_Discount
        #endregion

        #region START
        /// <summary>
        /// The START request used by both startSession and performPing; like the discount request
        /// it declares its own curr, which hides the base one.
        /// </summary>
        public class EcrReq_StartSession : EcrReq_Common
        {
            public new string curr { get; set; }

            public EcrReq_StartSession() : base(Ecr_Txns.START)
            {
                curr = "";
            }
            public static EcrReq_StartSession Deserialize(string json)
            {
                return JsonConvert.DeserializeObject<EcrReq_StartSession>(json, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public string Serialize()
            {
                return JsonConvert.SerializeObject(this, Formatting.None, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public string Serialize(Formatting frmt)
            {
                return JsonConvert.SerializeObject(this, frmt, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
        } // class EcrReq_StartSession
        /// <summary>
        /// Adds no fields; isApproved from the common part decides whether a transaction may follow
        /// a start session.
        /// </summary>
        public class EcrRsp_StartSession : EcrRsp_Common
        {
            public EcrRsp_StartSession()
            {
            }
            public static new EcrRsp_StartSession Deserialize(string json)
            {
                return JsonConvert.DeserializeObject<EcrRsp_StartSession>(json, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public new string Serialize()
            {
                return JsonConvert.SerializeObject(this, Formatting.None, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public new string Serialize(Formatting frmt)
            {
                return JsonConvert.SerializeObject(this, frmt, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
        } // class EcrRsp_StartSession
        #endregion


        #region SALE
        /// <summary>
        /// Currency-conversion details in sale and refund replies; the receipt code reads
        /// indicator, exch, markup, chca and chta.
        /// </summary>
        public class DccInfo
        {
            public string indicator { get; set; }
            public string chca { get; set; }
            public string chcn { get; set; }
            public string comm { get; set; }
            public string markup { get; set; }
            public string chta { get; set; }
            public string exch { get; set; }

            public DccInfo()
            {
                indicator = "";
                chca = "";
                chcn = "";
                comm = "";
                markup = "";
                chta = "";
                exch = "";
            }
            public static DccInfo Deserialize(string json)
            {
                return JsonConvert.DeserializeObject<DccInfo>(json, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public string Serialize()
            {
                return JsonConvert.SerializeObject(this, Formatting.None, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public string Serialize(Formatting frmt)
            {
                return JsonConvert.SerializeObject(this, frmt, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
        } // class DccInfo
        /// <summary>
        /// Chip-card details in sale and refund replies; the receipt prints aid, tvr and appName
        /// for card slots 3 and 4.
        /// </summary>
        public class EmvInfo
        {
            public string aid { get; set; }
            public string tvr { get; set; }
            public string appName { get; set; }
            public EmvInfo()
            {
                aid = "";
                tvr = "";
                appName = "";
            }
            public static EmvInfo Deserialize(string json)
            {
                return JsonConvert.DeserializeObject<EmvInfo>(json, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public string Serialize()
            {
                return JsonConvert.SerializeObject(this, Formatting.None, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public string Serialize(Formatting frmt)
            {
                return JsonConvert.SerializeObject(this, frmt, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
        } // class EmvInfo
        /// <summary>
        /// The SALE request; unlike the discount request it sets the inherited curr, which the
        /// perform method then overwrites from the configuration.
        /// </summary>
        public class EcrReq_Sale:EcrReq_Common
        {
            public decimal amt { get; set; }
            public string inv { get; set; }

            public EcrReq_Sale() : base(Ecr_Txns.SALE)
            {
                curr = "";
                amt = 0;
                inv = "";
            }
            public static EcrReq_Sale Deserialize(string json)
            {
                return JsonConvert.DeserializeObject<EcrReq_Sale>(json, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public string Serialize()
            {
                return JsonConvert.SerializeObject(this, Formatting.None, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public string Serialize(Formatting frmt)
            {
                return JsonConvert.SerializeObject(this, frmt, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
        } // class EcrReq_Sale
        /// <summary>
        /// Reply to a sale request. dcc and emv start as empty objects, so the receipt code can
        /// read their fields when the terminal's JSON leaves them out.
        /// </summary>
        public class EcrRsp_Sale:EcrRsp_Common
        {
            public int cardSlot { get; set; }
            public string pan { get; set; }
            public string cardType { get; set; }
            public int cvmType { get; set; }
            public string issuerName { get; set; }
            public string serial { get; set; }
            public string hostTid { get; set; }
            public string hostMid { get; set; }
            public string invoice { get; set; }
            public string batchNum { get; set; }
            public string rrn { get; set; }
            public string authCode { get; set; }
            public string clientName { get; set; }
            public string amt { get; set; }
            public bool isDCC { get; set; }
            public DccInfo dcc { get; set; }
            public EmvInfo emv { get; set; }

            public EcrRsp_Sale()
            {
                cardSlot = 0;
                pan= "";
                cardType = "U";
                cvmType = 0;
                issuerName = "";
                serial = "";
                hostTid = "";
                hostMid = "";
                invoice = "";
                batchNum = "";
                rrn = "";
                authCode = "";
                clientName = "";
                amt = "";
                isDCC = false;
                dcc = new DccInfo();
                emv = new EmvInfo();
            }
            public static new EcrRsp_Sale Deserialize(string json)
            {
                return JsonConvert.DeserializeObject<EcrRsp_Sale>(json, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public new string Serialize()
            {
                return JsonConvert.SerializeObject(this, Formatting.None, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public new string Serialize(Formatting frmt)
            {
                return JsonConvert.SerializeObject(this, frmt, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
        } // class EcrRsp_Sale
        #endregion
        
        
        #region VOID
        /// <summary>
        /// The VOID request; inv carries the invoice text unchanged.
        /// </summary>
        public class EcrReq_Void : EcrReq_Common
        {
            public string inv { get; set; }

            public EcrReq_Void() : base(Ecr_Txns.VOID)
            {
                inv = "";
            }
            public static EcrReq_Void Deserialize(string json)
            {
                return JsonConvert.DeserializeObject<EcrReq_Void>(json, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public string Serialize()
            {
                return JsonConvert.SerializeObject(this, Formatting.None, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public string Serialize(Formatting frmt)
            {
                return JsonConvert.SerializeObject(this, frmt, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
        } // class EcrReq_Void
        /// <summary>
        /// Reply to a void request; here the invoice comes back in inv, not in invoice as in sale
        /// and refund replies.
        /// </summary>
        public class EcrRsp_Void : EcrRsp_Common
        {
            public int cardSlot { get; set; }
            public string pan { get; set; }
            public string issuerName { get; set; }
            public string hostTid { get; set; }
            public string hostMid { get; set; }
            public string inv { get; set; }
            public string batchNum { get; set; }
            public string rrn { get; set; }
            public string authCode { get; set; }

            public EcrRsp_Void()
            {
                cardSlot = 0;
                pan= "";
                issuerName = "";
                hostTid = "";
                hostMid = "";
                inv = "";
                batchNum = "";
                rrn = "";
                authCode = "";
            }
            public static new EcrRsp_Void Deserialize(string json)
            {
                return JsonConvert.DeserializeObject<EcrRsp_Void>(json, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public new string Serialize()
            {
                return JsonConvert.SerializeObject(this, Formatting.None, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public new string Serialize(Formatting frmt)
            {
                return JsonConvert.SerializeObject(this, frmt, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
        } // class EcrRsp_Void
        #endregion
        
        
        #region REFUND
        /// <summary>
        /// The REFUND request, laid out like the sale request.
        /// </summary>
        public class EcrReq_Refund : EcrReq_Common
        {
            public decimal amt { get; set; }
            public string inv { get; set; }

            public EcrReq_Refund() : base(Ecr_Txns.REFUND)
            {
                curr = "";
                amt = 0;
                inv = "";
            }
            public static EcrReq_Refund Deserialize(string json)
            {
                return JsonConvert.DeserializeObject<EcrReq_Refund>(json, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public string Serialize()
            {
                return JsonConvert.SerializeObject(this, Formatting.None, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public string Serialize(Formatting frmt)
            {
                return JsonConvert.SerializeObject(this, frmt, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
        } // class EcrReq_Refund
        /// <summary>
        /// Reply to a refund request, with the same fields as a sale reply, which the refund
        /// receipt uses in the same way.
        /// </summary>
        public class EcrRsp_Refund : EcrRsp_Common
        {
            public int cardSlot { get; set; }
            public string pan { get; set; }
            public string cardType { get; set; }
            public int cvmType { get; set; }
            public string issuerName { get; set; }
            public string serial { get; set; }
            public string hostTid { get; set; }
            public string hostMid { get; set; }
            public string invoice { get; set; }
            public string batchNum { get; set; }
            public string rrn { get; set; }
            public string authCode { get; set; }
            public string clientName { get; set; }
            public string amt { get; set; }
            public bool isDCC { get; set; }
            public DccInfo dcc { get; set; }
            public EmvInfo emv { get; set; }

            public EcrRsp_Refund()
            {
                cardSlot = 0;
                pan= "";
                cardType = "U";
                cvmType = 0;
                issuerName = "";
                serial = "";
                hostTid = "";
                hostMid = "";
                invoice = "";
                batchNum = "";
                rrn = "";
                authCode = "";
                clientName = "";
                amt = "";
                isDCC = false;
                dcc = new DccInfo();
                emv = new EmvInfo();
            }
            public static new EcrRsp_Refund Deserialize(string json)
            {
                return JsonConvert.DeserializeObject<EcrRsp_Refund>(json, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public new string Serialize()
            {
                return JsonConvert.SerializeObject(this, Formatting.None, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public new string Serialize(Formatting frmt)
            {
                return JsonConvert.SerializeObject(this, frmt, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
        } // class EcrRsp_Refund
        #endregion
        
        
        #region SETTLE
        /// <summary>
        /// The SETTLE request; hostName carries the acquirer name given to Settle, or an empty
        /// string.
        /// </summary>
        public class EcrReq_Settle:EcrReq_Common
        {
            public string hostName { get; set; }

            public EcrReq_Settle() : base(Ecr_Txns.SETTLE)
            {
                hostName = "";
            }
            public static EcrReq_Settle Deserialize(string json)
            {
                return JsonConvert.DeserializeObject<EcrReq_Settle>(json, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public string Serialize()
            {
                return JsonConvert.SerializeObject(this, Formatting.None, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public string Serialize(Formatting frmt)
            {
                return JsonConvert.SerializeObject(this, frmt, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
        } // class EcrReq_Settle
        /// <summary>
        /// Adds no fields; the common code, description and isApproved carry the settlement
        /// outcome.
        /// </summary>
        public class EcrRsp_Settle:EcrRsp_Common
        {
            public EcrRsp_Settle()
            {
            }
            public static new EcrRsp_Settle Deserialize(string json)
            {
                return JsonConvert.DeserializeObject<EcrRsp_Settle>(json, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public new string Serialize()
            {
                return JsonConvert.SerializeObject(this, Formatting.None, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public new string Serialize(Formatting frmt)
            {
                return JsonConvert.SerializeObject(this, frmt, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
        } // class EcrRsp_Settle
        #endregion
        
        
        #region LAST TXN STATUS
        public class EcrReq_LastTxnStatus : EcrReq_Common
        {
            public EcrReq_LastTxnStatus() : base(Ecr_Txns.LAST_TXN_STATUS)
            {
                curr = "";
            }
            public static EcrReq_LastTxnStatus Deserialize(string json)
            {
                return JsonConvert.DeserializeObject<EcrReq_LastTxnStatus>(json, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public string Serialize()
            {
                return JsonConvert.SerializeObject(this, Formatting.None, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public string Serialize(Formatting frmt)
            {
                return JsonConvert.SerializeObject(this, frmt, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
        } // class EcrReq_LastTxnStatus
        /// <summary>
        /// Adds no fields; LastTxnType reads isVoided, msg and jsonData from the common part.
        /// </summary>
        public class EcrRsp_LastTxnStatus : EcrRsp_Common
        {
            public EcrRsp_LastTxnStatus()
            {
            }
            public static new EcrRsp_LastTxnStatus Deserialize(string json)
            {
                return JsonConvert.DeserializeObject<EcrRsp_LastTxnStatus>(json, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public new string Serialize()
            {
                return JsonConvert.SerializeObject(this, Formatting.None, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
            public new string Serialize(Formatting frmt)
            {
                return JsonConvert.SerializeObject(this, frmt, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {
                        new StringEnumConverter(),
                        new DecimalFormatJsonConverter(3)
                    }
                }
                    );
            }
        } // class EcrRsp_LastTxnStatus
        #endregion

        /// <summary>
        /// Points the AppDomain at another configuration file and resets ConfigurationManager, so
        /// the next configuration read loads the new file instead of the cached one.
        /// </summary>
        protected void SwitchConfig(string ConfigFileName)
        {
            // Point at the new configuration file.
            configPath = ConfigFileName;
            // APP_CONFIG_FILE is the AppDomain data entry that holds the configuration file path.
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", configPath);

            // Reading the value back records the path the AppDomain actually holds after the
            // change.
            _newConfig = AppDomain.CurrentDomain.GetData("APP_CONFIG_FILE").ToString();

            // Reset configuration manager.
            ResetConfigMechanism();
        }

        /// <summary>
        /// The path held by the AppDomain when a configured constructor ran; null after the
        /// parameterless constructor.
        /// </summary>
        private string _oldConfig;
        /// <summary>
        /// The path read back after the most recent SwitchConfig.
        /// </summary>
        private string _newConfig;

        /// <summary>
        /// Resets private static state of ConfigurationManager and of its internal
        /// ClientConfigPaths type by reflection, so the configuration system rebuilds itself from
        /// the current APP_CONFIG_FILE on the next read. It depends on those private field names
        /// being present in the framework's System.Configuration assembly.
        /// </summary>
        private static void ResetConfigMechanism()
        {
            // Make sure the configuration manager is reset to initial state.
            BindingFlags flags = BindingFlags.Static | BindingFlags.NonPublic;
            // Setting the init state to 0 and the config system to null makes ConfigurationManager
            // initialise again on next use.
            typeof(ConfigurationManager).GetField("s_initState", flags).SetValue(null, 0);
            typeof(ConfigurationManager).GetField("s_configSystem", flags).SetValue(null, null);

            // "ClientConfigPaths" system internal type and a private static field.
            foreach (Type type in typeof(ConfigurationManager).Assembly.GetTypes())
            {
                if (type.FullName == "System.Configuration.ClientConfigPaths")
                {
                    // Clearing the cached client paths makes the file path be read again from the
                    // AppDomain data.
                    type.GetField("s_current", flags).SetValue(null, null);
                }
            }
        }
        /// <summary>
        /// Returns the assembly version with a fixed framework label; the label is a fixed string
        /// and is not read from the running runtime.
        /// </summary>
        public string GetVersion()
        {
            string retVal = "";
            string fxName = ".NET Framework 4.5";

            try
            {
                retVal = "[ApexSerialECR DLL] ver_" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch (Exception) { }
            finally
            {
                // The finally block adds the label even when reading the version fails, so the
                // result is then only the label in parentheses.
                retVal = retVal + " (" + fxName + ")";
            }

            return retVal;
        } //GetVersion()
        #region Change Config Section

        /// <summary>
        /// Switches to the given configuration file and returns a short text naming the path the
        /// AppDomain now holds.
        /// </summary>
        private string InitializeConfig(string ConfigFileName)
        {
            SwitchConfig(ConfigFileName);
            return "New Config File= " + _newConfig;
        }

        #endregion


    } //public class Interface
}
