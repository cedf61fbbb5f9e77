using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ApexSerialEcr
{
    /// <summary>
    /// Two socat cables, each with a stand-in terminal on its far end: one reads a chip card in the
    /// terminal's own currency, the other a card in another currency (DCC).
    /// </summary>
    public class TerminalFixture : IDisposable
    {
        public const string Port = "/dev/ttyS81";
        public const string DccPort = "/dev/ttyS82";
        public StandInTerminal Terminal;
        public StandInTerminal DccTerminal;
        private List<Process> cables = new List<Process>();
        private List<string> links = new List<string>();

        public TerminalFixture()
        {
            Terminal = new StandInTerminal(Cable(Port));
            DccTerminal = new StandInTerminal(Cable(DccPort)) { CardCurrency = "USD", CardRate = 0.2723m };
            Terminal.Start();
            DccTerminal.Start();
        }

        private string Cable(string port)
        {
            string end = Path.Combine(Path.GetTempPath(), "ApexSerialEcr.Tests" + Path.GetFileName(port));
            // A killed socat leaves its links behind; one that points at a reused pty would look ready.
            links.AddRange(new[] { port, end });
            File.Delete(port);
            File.Delete(end);
            cables.Add(Process.Start("socat", "pty,raw,echo=0,link=" + port + " pty,raw,echo=0,link=" + end));
            for (int i = 0; i < 50 && !File.Exists(end); i++)
                Thread.Sleep(100);
            return end;
        }

        public void Dispose()
        {
            Terminal.Stop();
            DccTerminal.Stop();
            foreach (Process cable in cables)
                cable.Kill();
            foreach (string link in links)
                File.Delete(link);
        }
    }

    [CollectionDefinition("Terminal")]
    public class TerminalCollection : ICollectionFixture<TerminalFixture>
    {
    }
}
