/*
 * Reads command-line options into the port, terminal and printer settings, treating every other
 * argument, in order, as the operation word and its arguments. It then builds one Interface from
 * those settings and runs a single operation. Receipts go to standard output, and mirror and trace
 * text go to the console only when their flags are given. The response's common fields are
 * printed, and the exit code is 0 when approved, 1 when not, and 2 for a missing or unknown
 * operation.
 */
using System;
using System.Collections.Generic;

namespace ApexSerialEcr
{
    /// <summary>
    /// Does a point-of-sale program's part: builds the three settings, creates Interface, sets the
    /// callbacks and runs one operation.
    /// Usage: ApexSerialEcr.Example [--port P] [--tid T] [--mid M] [--key K] [--curr C] [--user U]
    ///        [--name N] [--width W] [--mirror] [--trace] OPERATION [ARGS]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            ComPortSettings comConfig = new ComPortSettings();
            EcrConfig ecrConfig = new EcrConfig();
            PrinterConfig printerConfig = new PrinterConfig();
            bool mirror = false, trace = false;
            List<string> op = new List<string>();

            // Options that take a value read the next argument through ++i, so the loop skips it.
            // Anything else, unknown flags included, is appended to op, which lets options and
            // operation words be mixed: "--port COM3 sale 10 R1 5 --trace" gives op = [sale, 10,
            // R1, 5].
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--port": comConfig.ComPortName = args[++i]; break;
                    case "--tid": ecrConfig.Tid = args[++i]; break;
                    case "--mid": ecrConfig.Mid = args[++i]; break;
                    case "--key": ecrConfig.MerchantSecureKey = args[++i]; break;
                    case "--curr": ecrConfig.EcrCurrencyCode = args[++i]; break;
                    case "--user": ecrConfig.EcrTillerUserName = args[++i]; break;
                    case "--name": ecrConfig.EcrTillerFullName = args[++i]; break;
                    case "--width": printerConfig.Width = int.Parse(args[++i]); break;
                    case "--mirror": mirror = true; break;
                    case "--trace": trace = true; break;
                    default: op.Add(args[i]); break;
                }
            }
            // With no operation there is nothing to run, so the usage list goes to standard error
            // and the exit code is 2.
            if (op.Count == 0)
            {
                Console.Error.WriteLine("Operations: ping, sale AMOUNT REF INVOICE, void INVOICE, refund AMOUNT REF INVOICE, settle [ACQUIRER], last REF, discount AMOUNT REF INVOICE, ports, version");
                return 2;
            }

            Interface ecr = new Interface(comConfig, ecrConfig, printerConfig);
            // Receipt text is written without an added newline, so line breaks come only from the
            // text itself. Trace text goes to standard error, keeping it apart from the receipt
            // and the result lines.
            ecr.SetCallback_Receipt(text => Console.Write(text));
            if (mirror)
                ecr.Setcallback_MirroringMsg((title, text) => Console.WriteLine("Mirror [" + title + "] " + text));
            if (trace)
                ecr.SetCallback_DebugTrace(text => Console.Error.Write(text));

            // Every branch below that does not return assigns a response that fits EcrRsp_Common,
            // so the printing after the switch serves all of them.
            Interface.EcrRsp_Common rsp;
            switch (op[0])
            {
                // ports and version return 0 at once and print no response; ListAvailableComs is
                // static and needs no Interface.
                case "ports":
                    foreach (string port in Interface.ListAvailableComs())
                        Console.WriteLine(port);
                    return 0;
                case "version":
                    Console.WriteLine(ecr.GetVersion());
                    return 0;
                case "ping": rsp = ecr.Ping(10 * 1000); break;
                // Positional arguments pass through unchanged as strings, in the order AMOUNT,
                // REF, INVOICE.
                case "sale": rsp = ecr.Sale(op[1], op[2], op[3]); break;
                case "void": rsp = ecr.Void(op[1]); break;
                case "refund": rsp = ecr.Refund(op[1], op[2], op[3]); break;
                // Without an ACQUIRER argument, Settle receives null.
                case "settle": rsp = ecr.Settle(op.Count > 1 ? op[1] : null); break;
                case "discount": rsp = ecr.DiscountInquiry(op[1], op[2], op[3]); break;
                case "last":
                    // The specific LastTxnStatus response is kept so that LastTxnType can read it,
                    // then shared with the common printing through rsp.
                    Interface.EcrRsp_LastTxnStatus last = ecr.LastTxnStatus(op[1]);
                    Console.WriteLine("LastTxnType: " + ecr.LastTxnType(last));
                    rsp = last;
                    break;
                default:
                    Console.Error.WriteLine("Unknown operation: " + op[0]);
                    return 2;
            }

            Console.WriteLine("code: " + rsp.code);
            Console.WriteLine("description: " + rsp.description);
            Console.WriteLine("isApproved: " + rsp.isApproved);
            Console.WriteLine("jsonData: " + rsp.jsonData);
            // Code "xx" marks a failure raised by the library itself, such as invalid input or a
            // port that will not open; GetLastError then gives the detail.
            if (rsp.code == "xx")
                Console.WriteLine("GetLastError: " + ecr.GetLastError());
            return rsp.isApproved ? 0 : 1;
        }
    }
}
