using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace ApexSerialEcr
{
    /// <summary>
    /// Calls Interface as a point-of-sale program does, over a serial line to the stand-in terminal.
    /// </summary>
    [Collection("Terminal")]
    public class InterfaceTests
    {
        /// <summary>
        /// Serves both as the printer width and as the longest receipt line allowed.
        /// </summary>
        private const int Width = 32;
        private TerminalFixture fixture;
        private List<string> receipts = new List<string>();
        private List<string> trace = new List<string>();

        public InterfaceTests(TerminalFixture fixture)
        {
            this.fixture = fixture;
        }

        private EcrConfig Config()
        {
            return new EcrConfig
            {
                Tid = fixture.Terminal.Tid,
                Mid = fixture.Terminal.Mid,
                MerchantSecureKey = fixture.Terminal.Key,
                EcrCurrencyCode = "AED",
                EcrTillerUserName = "till1",
                EcrTillerFullName = "Till One"
            };
        }

        private Interface Ecr(EcrConfig ecrConfig = null, string port = TerminalFixture.Port)
        {
            Interface ecr = new Interface(new ComPortSettings { ComPortName = port }, ecrConfig ?? Config(), new PrinterConfig { Width = Width });
            ecr.SetCallback_Receipt(text => receipts.Add(text));
            ecr.SetCallback_DebugTrace(text => trace.Add(text));
            return ecr;
        }

        private static string[] Lines(string receipt)
        {
            // Receipts are split on Environment.NewLine, so the assertions below expect the
            // receipt to use that separator.
            return receipt.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        }

        [Fact]
        public void PingIsApprovedByTheTerminal()
        {
            Interface.EcrRsp_StartSession rsp = Ecr().Ping(10 * 1000);

            Assert.Equal("00", rsp.code);
            Assert.True(rsp.isApproved);
        }

        [Fact]
        public void PingInAnotherProtocolIsApproved()
        {
            Interface ecr = new Interface(0x02, new ComPortSettings { ComPortName = TerminalFixture.Port }, Config(), new PrinterConfig());

            Assert.True(ecr.Ping(10 * 1000).isApproved);
        }

        [Fact]
        public void SaleIsApprovedAndPrintsItsReceipt()
        {
            Interface.EcrRsp_Sale rsp = Ecr().Sale("12.5", "REF-S", "1");

            Assert.True(rsp.isApproved);
            Assert.Equal("12.500", rsp.amt);
            Assert.NotEqual("", rsp.invoice);
            Assert.Equal("REF-S", rsp.ecrRef);
            // Assert.Single also checks that exactly one receipt was printed.
            string[] lines = Lines(Assert.Single(receipts));
            Assert.All(lines, line => Assert.True(line.Length <= Width, line));
            Assert.Contains(lines, line => line.StartsWith("MERCHANT ID:") && line.EndsWith(fixture.Terminal.Mid));
            Assert.Contains(lines, line => line.StartsWith("TERMINAL ID:") && line.EndsWith(fixture.Terminal.Tid));
            Assert.Contains("SALE", lines);
            Assert.Contains(rsp.pan, lines);
            Assert.Contains("AID:" + fixture.Terminal.Aid, lines);
            Assert.Contains(lines, line => line.StartsWith("TVR:") && line.EndsWith(fixture.Terminal.AppName));
            Assert.Contains(lines, line => line.StartsWith("TOTAL:") && line.EndsWith("12.500"));
            Assert.Contains(lines, line => line.EndsWith("INVOICE:" + rsp.invoice));
        }

        [Fact]
        public void ASaleOnASlowLineIsReadToTheEndOfItsResponse()
        {
            fixture.Terminal.LineBaud = 1200;
            try
            {
                Assert.True(Ecr().Sale("12.5", "REF-B", "11").isApproved);
            }
            finally
            {
                fixture.Terminal.LineBaud = 0;
            }
        }

        [Fact]
        public void APowerStatusChangeDuringASaleLeavesItsPortOpen()
        {
            Interface ecr = Ecr();
            // The private power handler is invoked once by reflection from a timer thread, about
            // one second in, while the sale is running. Disposing the timer at the end of the
            // using block stops it.
            MethodInfo powerModeChanged = typeof(Interface).GetMethod("SystemEvents_PowerModeChanged", BindingFlags.NonPublic | BindingFlags.Instance);
            PowerModeChangedEventArgs statusChange = new PowerModeChangedEventArgs(PowerModes.StatusChange);

            using (new Timer(_ => powerModeChanged.Invoke(ecr, new object[] { null, statusChange }), null, 1000, Timeout.Infinite))
                Assert.True(ecr.Sale("4", "REF-P", "12").isApproved);
        }

        [Fact]
        public void VoidOfASaleIsApprovedAndBecomesTheLastTransaction()
        {
            Interface ecr = Ecr();
            Interface.EcrRsp_Sale sale = ecr.Sale("5", "REF-V", "2");

            Interface.EcrRsp_Void rsp = ecr.Void(sale.invoice);

            Assert.True(rsp.isApproved);
            Assert.True(rsp.isVoided);
            Assert.Equal(Interface.Ecr_Txns.VOID, ecr.LastTxnType(ecr.LastTxnStatus("REF-V")));
        }

        [Fact]
        public void RefundIsApprovedAndPrintsARefundReceipt()
        {
            Interface.EcrRsp_Refund rsp = Ecr().Refund("3.25", "REF-R", "3");

            Assert.True(rsp.isApproved);
            Assert.Equal("3.250", rsp.amt);
            string[] lines = Lines(Assert.Single(receipts));
            Assert.Contains("REFUND", lines);
            Assert.Contains(lines, line => line.StartsWith("TOTAL:") && line.EndsWith("3.250"));
        }

        [Fact]
        public void SettleIsApproved()
        {
            Interface.EcrRsp_Settle rsp = Ecr().Settle();

            Assert.True(rsp.isApproved);
            Assert.Equal(Interface.Ecr_Txns.SETTLE, rsp.msg);
        }

        [Fact]
        public void LastTxnStatusAfterASaleGivesSale()
        {
            Interface ecr = Ecr();
            ecr.Sale("1", "REF-L", "4");

            Interface.EcrRsp_LastTxnStatus rsp = ecr.LastTxnStatus("REF-L");

            Assert.Equal("REF-L", rsp.ecrRef);
            Assert.Equal(Interface.Ecr_Txns.SALE, ecr.LastTxnType(rsp));
        }

        [Fact]
        public void DiscountInquiryGivesTheTerminalsDiscount()
        {
            Interface.EcrRsp_Discount rsp = Ecr().DiscountInquiry("200", "REF-D", "5");

            Assert.True(rsp.isApproved);
            Assert.Equal(fixture.Terminal.DiscountPercent, rsp.disc_perc);
            // With the default 10 percent this is 200 * 10 / 100 = 20.
            Assert.Equal(200 * fixture.Terminal.DiscountPercent / 100, rsp.disc_amt);
        }

        [Fact]
        public void MirrorMessagesReachTheCallbackAndTheResponseStillArrives()
        {
            Interface ecr = Ecr();
            List<string> mirrored = new List<string>();
            ecr.Setcallback_MirroringMsg((title, text) => mirrored.Add(title + "|" + text));

            Interface.EcrRsp_Sale rsp = ecr.Sale("7", "REF-M", "6");

            Assert.True(rsp.isApproved);
            Assert.Contains("SALE|AMOUNT 7.000 AED PRESENT CARD", mirrored);
        }

        [Fact]
        public void DebugTraceNeverShowsTheMerchantKey()
        {
            Ecr().Ping(10 * 1000);

            string all = string.Concat(trace);
            // Each character of the key becomes two uppercase hex digits, for example "01" becomes
            // "3031", so the key is checked in both plain and hex form.
            string keyHex = string.Concat(fixture.Terminal.Key.Select(c => ((int)c).ToString("X2")));
            Assert.Contains("ECR Send(Ping)", all);
            Assert.DoesNotContain(fixture.Terminal.Key, all);
            Assert.DoesNotContain(keyHex, all);
        }

        [Fact]
        public void PortsListTheCableAndVersionNamesTheAssembly()
        {
            Assert.Contains(TerminalFixture.Port, Interface.ListAvailableComs());
            Assert.Contains("ver_" + typeof(Interface).Assembly.GetName().Version, Ecr().GetVersion());
        }

        /// <summary>
        /// Each row blanks or corrupts one input. The library must refuse it with code "xx" and no
        /// "ECR Send(" trace line, which shows that no frame was sent.
        /// </summary>
        [Theory]
        [InlineData("tid", "Invalid TID")]
        [InlineData("currency", "Invalid Currency")]
        [InlineData("amount", "Invalid Amount [abc]")]
        [InlineData("invoice", "Invalid Invoice")]
        public void InvalidInputIsRefusedBeforeAnyRequest(string missing, string error)
        {
            EcrConfig ecrConfig = Config();
            if (missing == "tid")
                ecrConfig.Tid = "";
            if (missing == "currency")
                ecrConfig.EcrCurrencyCode = "";
            Interface ecr = Ecr(ecrConfig);

            // The cast gives both branches of the conditional a common type.
            Interface.EcrRsp_Common rsp = missing == "invoice" ? (Interface.EcrRsp_Common)ecr.Void("abc") : ecr.Sale(missing == "amount" ? "abc" : "1", "REF-X", "7");

            Assert.Equal("xx", rsp.code);
            Assert.False(rsp.isApproved);
            Assert.EndsWith(error, ecr.GetLastError());
            Assert.DoesNotContain(trace, line => line.Contains("ECR Send("));
        }

        [Fact]
        public void APortThatCannotBeOpenedFails()
        {
            // No cable is opened for this port, because the fixture uses only ttyS81 and ttyS82.
            Interface ecr = Ecr(port: "/dev/ttyS89");

            Interface.EcrRsp_StartSession rsp = ecr.Ping(10 * 1000);

            Assert.Equal("xx", rsp.code);
            Assert.Contains("COM Open Error", rsp.description);
        }

        [Fact]
        public void AStartDeclinedForAWrongKeyStopsTheSale()
        {
            EcrConfig ecrConfig = Config();
            ecrConfig.MerchantSecureKey = "WRONG";

            Interface.EcrRsp_Sale rsp = Ecr(ecrConfig).Sale("1", "REF-K", "8");

            Assert.Equal("89", rsp.code);
            Assert.Equal("INVALID TERMINAL ID OR KEY", rsp.description);
            Assert.False(rsp.isApproved);
            Assert.Empty(receipts);
        }

        [Fact]
        public void VoidOfAnUnknownInvoiceIsDeclined()
        {
            Interface.EcrRsp_Void rsp = Ecr().Void("999999");

            Assert.False(rsp.isApproved);
            Assert.False(rsp.isVoided);
        }

        [Fact]
        public void ACardInAnotherCurrencyPrintsTheDccBlock()
        {
            Interface.EcrRsp_Sale rsp = Ecr(port: TerminalFixture.DccPort).Sale("100", "REF-C", "9");

            Assert.True(rsp.isDCC);
            string[] lines = Lines(Assert.Single(receipts)).Select(line => line.Trim()).ToArray();
            Assert.Contains("Exchange Rate: 0.2723", lines);
            Assert.Contains("(Transaction Currency: USD)", lines);
            Assert.Contains("[X]  27.230 USD", lines);
        }

        [Fact]
        public void ADeclinedSalePrintsTransactionFailedAndNoTotal()
        {
            // An amount of 0 is answered with code 13, "INVALID AMOUNT", and no invoice, but a
            // receipt is still printed.
            Interface.EcrRsp_Sale rsp = Ecr().Sale("0", "REF-F", "10");

            Assert.False(rsp.isApproved);
            string[] lines = Lines(Assert.Single(receipts));
            Assert.Contains("TRANSACTION FAILED", lines);
            Assert.Contains("[" + rsp.code + "] " + rsp.description, lines);
            Assert.DoesNotContain(lines, line => line.StartsWith("TOTAL:"));
        }

        [Fact]
        public void LastTxnTypeOfNothingOrOfTheLibrarysOwnResultIsUnknown()
        {
            EcrConfig ecrConfig = Config();
            // A blank Tid makes LastTxnStatus fail inside the library with code "xx", so both this
            // result and null give Unknown.
            ecrConfig.Tid = "";
            Interface ecr = Ecr(ecrConfig);

            Assert.Equal(Interface.Ecr_Txns.Unknown, ecr.LastTxnType(null));
            Assert.Equal(Interface.Ecr_Txns.Unknown, ecr.LastTxnType(ecr.LastTxnStatus("REF-U")));
        }
    }
}
