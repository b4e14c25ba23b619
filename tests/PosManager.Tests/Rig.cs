using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using PosTerminal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PosManager.Tests
{
    /// <summary>
    /// The terminal stand-in run in this process, on a socat serial pair (the till's end is Pc)
    /// and, when asked, on TCP port 8888 of this machine.
    /// </summary>
    internal sealed class Rig : IDisposable
    {
        public const int TcpPort = 8888;
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly Process socat;
        private readonly Terminal terminal;

        public Rig(string answerCode = "00", int delay = 0, bool network = false)
        {
            Directory.CreateDirectory(dir);
            socat = Process.Start(new ProcessStartInfo("socat",
                "pty,raw,echo=0,link=" + Pc + " pty,raw,echo=0,link=" + dir + "/pos") { UseShellExecute = false });
            for (int i = 0; i < 100 && !File.Exists(dir + "/pos"); i++)
                Thread.Sleep(50);
            terminal = new Terminal(answerCode, delay);
            terminal.StartSerial(dir + "/pos");
            if (network)
                terminal.StartTcp(TcpPort);
        }

        public string Pc
        {
            get { return dir + "/pc"; }
        }

        /// <summary>Makes a purchase as a till does and waits for its one response.</summary>
        public static Response Purchase(PosManager manager, PosType posType, decimal amount = 15000)
        {
            Response response = null;
            var done = new ManualResetEvent(false);
            manager.ResponseEvent += (type, r) => { response = r; done.Set(); };
            Assert.True(manager.PurchaseAsync(posType, amount));
            Assert.True(done.WaitOne(20000), "no response from " + posType);
            return response;
        }

        public void Dispose()
        {
            terminal.Stop();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(dir, true);
        }
    }
}
