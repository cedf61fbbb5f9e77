using System;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ApexSerialEcr
{
    /// <summary>
    /// Two socat cables, opened by tests/run.sh, each with a stand-in terminal on its far end: one
    /// reads a chip card in the terminal's own currency, the other a card in another currency (DCC).
    /// </summary>
    public class TerminalFixture : IDisposable
    {
        public const string Port = "/dev/ttyS81";
        public const string DccPort = "/dev/ttyS82";
        public StandInTerminal Terminal;
        public StandInTerminal DccTerminal;

        public TerminalFixture()
        {
            Terminal = new StandInTerminal(End(Port));
            DccTerminal = new StandInTerminal(End(DccPort)) { CardCurrency = "USD", CardRate = 0.2723m };
            Terminal.Start();
            DccTerminal.Start();
        }

        // tests/run.sh opens a socat cable for each port, with its far end in the temp folder.
        private static string End(string port)
        {
            string end = Path.Combine(Path.GetTempPath(), "ApexSerialEcr.Tests" + Path.GetFileName(port));
            for (int i = 0; i < 50 && !File.Exists(end); i++)
                Thread.Sleep(100);
            return end;
        }

        public void Dispose()
        {
            Terminal.Stop();
            DccTerminal.Stop();
        }
    }

    [CollectionDefinition("Terminal")]
    public class TerminalCollection : ICollectionFixture<TerminalFixture>
    {
    }
}
