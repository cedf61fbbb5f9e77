// STAND-IN for the card-payment terminal, a device that these machines do not have. It sits on
// its end of a pseudo-terminal pair, reads the library's frames and answers each one with a
// result computed from the request and from what it has done before. It talks to no bank: the
// card it reads is the one given to it when it starts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApexSerialEcr
{
    public class StandInTerminal
    {
        public string Tid { get; set; } = "12345678";
        public string Mid { get; set; } = "000000012345";
        public string Key { get; set; } = "0123456789ABCDEF";
        public string Serial { get; set; } = "SI-0001";
        public decimal DiscountPercent { get; set; } = 10;
        // The speed of the serial line it sends over, in bits per second; 0 sends each frame at once.
        public int LineBaud { get; set; } = 0;

        // The card in the reader, by default a chip card (slot 3 or 4) in the terminal's own currency.
        public string Pan { get; set; } = "4761739001010119";
        public string IssuerName { get; set; } = "VISA";
        public string ClientName { get; set; } = "TEST CARDHOLDER";
        public int CardSlot { get; set; } = 3;
        public string CardCurrency { get; set; } = "AED";
        public decimal CardRate { get; set; } = 1;
        public decimal Markup { get; set; } = 3;
        public string Aid { get; set; } = "A0000000031010";
        public string AppName { get; set; } = "VISA CREDIT";

        private SerialPort port;
        private Thread worker;
        private volatile bool running;
        private int nextInvoice = 1;
        private int batchNum = 1;
        private List<JObject> batch = new List<JObject>();
        private JObject last = null;
        // It answers in the protocol of the request.
        private byte protocol = 0x01;

        public StandInTerminal(string portName)
        {
            port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
        }

        public void Start()
        {
            port.Open();
            port.ReadTimeout = 200;
            running = true;
            worker = new Thread(Run) { IsBackground = true };
            worker.Start();
        }

        public void Stop()
        {
            running = false;
            worker.Join();
            port.Close();
        }

        private void Run()
        {
            while (running)
            {
                try
                {
                    int b = port.ReadByte();
                    if (b == 0x02)
                        ReadFrame();
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// After STX: protocol byte, two length bytes high first, the payload, ETX and an LRC that is
        /// the XOR of every byte from the protocol byte through ETX.
        /// </summary>
        private void ReadFrame()
        {
            byte[] head = ReadBytes(3);
            byte[] body = ReadBytes(head[1] * 256 + head[2] + 2);
            protocol = head[0];
            byte lrc = (byte)(head[0] ^ head[1] ^ head[2]);
            for (int i = 0; i < body.Length - 1; i++)
                lrc ^= body[i];
            if (body[body.Length - 2] != 0x03 || lrc != body[body.Length - 1])
            {
                port.Write(new byte[] { 0x15 }, 0, 1);
                return;
            }
            port.Write(new byte[] { 0x06 }, 0, 1);

            char[] text = new char[body.Length - 2];
            for (int i = 0; i < text.Length; i++)
                text[i] = (char)body[i];
            JObject req = JObject.Parse(new string(text));
            JObject rsp = Answer(req);

            Thread.Sleep(200);
            if ((string)req["sendMirrorMsg"] == "Y")
            {
                JObject mirror = new JObject { ["msg"] = "MSG_MIRRORING", ["title"] = (string)req["msg"], ["text"] = Screen(req) };
                WriteFrame(mirror);
                Thread.Sleep(300);
            }
            WriteFrame(rsp);

            // The library's final ACK.
            port.ReadTimeout = 3000;
            try { port.ReadByte(); } catch (TimeoutException) { }
            port.ReadTimeout = 200;
        }

        private byte[] ReadBytes(int count)
        {
            byte[] bytes = new byte[count];
            int n = 0;
            port.ReadTimeout = 1000;
            try
            {
                while (n < count)
                    n += port.Read(bytes, n, count - n);
            }
            finally
            {
                port.ReadTimeout = 200;
            }
            return bytes;
        }

        private void WriteFrame(JObject json)
        {
            string text = json.ToString(Formatting.None);
            byte[] frame = new byte[text.Length + 6];
            frame[0] = 0x02;
            frame[1] = protocol;
            frame[2] = (byte)(text.Length >> 8);
            frame[3] = (byte)(text.Length & 0xff);
            for (int i = 0; i < text.Length; i++)
                frame[4 + i] = (byte)text[i];
            frame[frame.Length - 2] = 0x03;
            for (int i = 1; i < frame.Length - 1; i++)
                frame[frame.Length - 1] ^= frame[i];
            int chunk = LineBaud > 0 ? 8 : frame.Length;
            for (int i = 0; i < frame.Length; i += chunk)
            {
                port.Write(frame, i, Math.Min(chunk, frame.Length - i));
                if (LineBaud > 0)
                    Thread.Sleep(chunk * 10 * 1000 / LineBaud);
            }
        }

        private static string Money(decimal amt)
        {
            return amt.ToString("0.000", CultureInfo.InvariantCulture);
        }

        private string Screen(JObject req)
        {
            if (req["amt"] != null)
                return "AMOUNT " + Money((decimal)req["amt"]) + " " + (string)req["curr"] + " PRESENT CARD";
            return "PLEASE WAIT";
        }

        private static JObject Result(string msg, string code, string description)
        {
            return new JObject { ["msg"] = msg, ["code"] = code, ["description"] = description, ["isApproved"] = code == "00" };
        }

        private JObject Answer(JObject req)
        {
            string msg = (string)req["msg"];
            switch (msg)
            {
                case "START":
                    if ((string)req["tid"] == Tid && (string)req["key"] == Key)
                        return Result(msg, "00", "APPROVED");
                    return Result(msg, "89", "INVALID TERMINAL ID OR KEY");
                case "SALE":
                case "REFUND":
                    return Payment(msg, req);
                case "VOID":
                    foreach (JObject txn in batch)
                    {
                        int inv;
                        if ((bool)txn["isApproved"] && !(bool)txn["isVoided"] && int.TryParse((string)req["inv"], out inv) && inv == int.Parse((string)txn["invoice"]))
                        {
                            txn["isVoided"] = true;
                            last = txn;
                            JObject rsp = Result(msg, "00", "APPROVED");
                            rsp["isVoided"] = true;
                            rsp["ecrRef"] = txn["ecrRef"];
                            rsp["inv"] = txn["invoice"];
                            foreach (string field in new[] { "cardSlot", "pan", "issuerName", "hostTid", "hostMid", "batchNum", "rrn", "authCode" })
                                rsp[field] = txn[field];
                            return rsp;
                        }
                    }
                    return Result(msg, "25", "INVOICE NOT FOUND");
                case "LAST_TXN_STATUS":
                    if (last == null)
                        return Result(msg, "25", "NO TRANSACTION");
                    JObject status = Result((string)last["msg"], (string)last["code"], (string)last["description"]);
                    status["isVoided"] = last["isVoided"];
                    status["ecrRef"] = last["ecrRef"];
                    return status;
                case "SETTLE":
                    int count = 0;
                    decimal total = 0;
                    foreach (JObject txn in batch)
                    {
                        if ((bool)txn["isApproved"] && !(bool)txn["isVoided"])
                        {
                            count++;
                            total += ((string)txn["msg"] == "REFUND" ? -1 : 1) * decimal.Parse((string)txn["amt"], CultureInfo.InvariantCulture);
                        }
                    }
                    batch.Clear();
                    batchNum++;
                    return Result(msg, "00", "SETTLED " + count + " TXN TOTAL " + Money(total));
                case "DISCOUNT":
                    decimal amt = (decimal)req["amt"];
                    JObject disc = Card(Result(msg, "00", "APPROVED"));
                    disc["amt"] = Money(amt);
                    disc["disc_perc"] = DiscountPercent;
                    disc["disc_amt"] = Math.Round(amt * DiscountPercent / 100, 3);
                    return disc;
            }
            return Result(msg, "12", "INVALID TRANSACTION");
        }

        private JObject Card(JObject rsp)
        {
            rsp["cardSlot"] = CardSlot;
            rsp["pan"] = Pan.Substring(0, 6) + new string('*', Pan.Length - 10) + Pan.Substring(Pan.Length - 4);
            rsp["serial"] = Serial;
            rsp["hostTid"] = Tid;
            rsp["hostMid"] = Mid;
            return rsp;
        }

        private JObject Payment(string msg, JObject req)
        {
            decimal amt = (decimal)req["amt"];
            JObject rsp = amt > 0 ? Result(msg, "00", "APPROVED") : Result(msg, "13", "INVALID AMOUNT");
            Card(rsp);
            rsp["ecrRef"] = req["ref"];
            rsp["amt"] = Money(amt);
            rsp["issuerName"] = IssuerName;
            rsp["clientName"] = ClientName;
            rsp["isVoided"] = false;
            if (amt > 0)
            {
                int invoice = nextInvoice++;
                rsp["invoice"] = invoice.ToString("D6");
                rsp["batchNum"] = batchNum.ToString("D6");
                rsp["rrn"] = batchNum.ToString("D6") + invoice.ToString("D6");
                rsp["authCode"] = ((invoice * 7919 + (long)(amt * 1000)) % 1000000).ToString("D6");
            }
            if (CardSlot == 3 || CardSlot == 4)
                rsp["emv"] = new JObject { ["aid"] = Aid, ["tvr"] = amt > 0 ? "0000008000" : "0000000000", ["appName"] = AppName };
            if (CardCurrency != (string)req["curr"])
            {
                rsp["isDCC"] = true;
                rsp["dcc"] = new JObject { ["indicator"] = "Y", ["chca"] = CardCurrency, ["chta"] = Money(Math.Round(amt * CardRate, 3)), ["exch"] = CardRate.ToString(CultureInfo.InvariantCulture), ["markup"] = Markup.ToString(CultureInfo.InvariantCulture) + "%" };
            }
            batch.Add(rsp);
            last = rsp;
            return rsp;
        }

        /// <summary>
        /// EcrTerminal PORT [--tid T] [--mid M] [--key K] [--disc PERC] [--pan P]
        /// [--slot N] [--card-curr C] [--rate R]
        /// </summary>
        public static void Main(string[] args)
        {
            StandInTerminal terminal = new StandInTerminal(args[0]);
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                string v = args[i + 1];
                switch (args[i])
                {
                    case "--tid": terminal.Tid = v; break;
                    case "--mid": terminal.Mid = v; break;
                    case "--key": terminal.Key = v; break;
                    case "--disc": terminal.DiscountPercent = decimal.Parse(v, CultureInfo.InvariantCulture); break;
                    case "--pan": terminal.Pan = v; break;
                    case "--slot": terminal.CardSlot = int.Parse(v); break;
                    case "--card-curr": terminal.CardCurrency = v; break;
                    case "--rate": terminal.CardRate = decimal.Parse(v, CultureInfo.InvariantCulture); break;
                }
            }
            terminal.Start();
            Console.WriteLine("Stand-in terminal on " + args[0] + ": TID " + terminal.Tid + ", card " + terminal.Pan + " (" + terminal.CardCurrency + ")");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
