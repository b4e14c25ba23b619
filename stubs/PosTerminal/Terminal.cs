// Stand-in for the card terminal: answers each purchase request on a serial port or on TCP
// connections (127.0.0.1) with a fixed answer code, after a delay, for a fixed card.
// Usage: PosTerminal <serial port path | TCP port number> [answer code, default 00] [delay ms, default 0] [card]
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Vendors;

namespace PosTerminal
{
    public class Terminal
    {
        public const string TerminalId = "12345678";
        private readonly string answerCode;
        private readonly int delay;
        private readonly string card;
        private readonly List<TerminalLink> links = new List<TerminalLink>();
        private TcpListener listener;
        private int purchases;

        public Terminal(string answerCode = "00", int delay = 0, string card = "6037991234567890")
        {
            this.answerCode = answerCode;
            this.delay = delay;
            this.card = card;
        }

        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("PosTerminal <serial port path | TCP port number> [answer code] [delay ms] [card]");
                Environment.Exit(2);
            }
            var terminal = new Terminal(args.Length > 1 ? args[1] : "00", args.Length > 2 ? int.Parse(args[2]) : 0,
                args.Length > 3 ? args[3] : "6037991234567890");
            int tcpPort;
            if (int.TryParse(args[0], out tcpPort))
                terminal.StartTcp(tcpPort);
            else
                terminal.StartSerial(args[0]);
            Console.WriteLine("PosTerminal serving " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Serves the one link of a serial port on its own thread.</summary>
        public void StartSerial(string portName)
        {
            var link = new TerminalLink(new SerialPort(portName, 115200));
            if (!link.Open())
                throw new InvalidOperationException("Port " + portName + " could not be opened");
            Serve(link);
        }

        /// <summary>Accepts connections on 127.0.0.1 and serves each on its own thread.</summary>
        public void StartTcp(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                        Serve(new TerminalLink(listener.AcceptTcpClient()));
                }
                catch (SocketException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            if (listener != null)
                listener.Stop();
            lock (links)
                links.ForEach(link => link.Close());
        }

        private void Serve(TerminalLink link)
        {
            lock (links)
                links.Add(link);
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        string amount = TerminalLink.Fields(link.Receive(Timeout.Infinite))["AM"];
                        Thread.Sleep(delay);
                        link.Send(Answer(amount));
                    }
                }
                catch (Exception)
                {
                    link.Close();
                }
            }) { IsBackground = true }.Start();
        }

        private string Answer(string amount)
        {
            long value;
            string code = long.TryParse(amount, out value) && value > 0 ? answerCode : "13";
            int number = Interlocked.Increment(ref purchases);
            return TerminalLink.Field("RP",
                TerminalLink.Field("RS", code) +
                TerminalLink.Field("AM", amount) +
                TerminalLink.Field("TR", number.ToString("000000")) +
                TerminalLink.Field("RN", code == "00" ? number.ToString("000000000000") : "") +
                TerminalLink.Field("TM", TerminalId) +
                TerminalLink.Field("PN", card.Substring(0, 6) + "******" + card.Substring(card.Length - 4)) +
                TerminalLink.Field("TI", DateTime.Now.ToString("yyyyMMddHHmmss")));
        }
    }
}
