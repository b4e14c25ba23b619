// Stand-in shared by the banks' PC-POS library stand-ins in this folder (and the terminal
// stand-in): the link to the card terminal, a serial port or a TCP connection, and its frames.
// A frame is the text's length as four ASCII digits, then the text in code page 1256; the text
// is one outer tag field wrapping inner tag fields (two-character tag, three-digit length, value).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Vendors
{
    internal enum LinkResult { Answered, NotOpened, TimedOut, Broken }

    internal sealed class TerminalLink : IDisposable
    {
        public const int DefaultTimeout = 60000;
        public const int DefaultTcpPort = 8888;
        private static readonly Encoding TextEncoding = Encoding.GetEncoding(1256);

        private readonly SerialPort serialPort;
        private readonly string host;
        private readonly int tcpPort;
        private TcpClient tcpClient;
        private Stream stream;
        private volatile bool closed;

        public TerminalLink(SerialPort serialPort)
        {
            this.serialPort = serialPort;
        }

        public TerminalLink(string host, int tcpPort)
        {
            this.host = host;
            this.tcpPort = tcpPort;
        }

        /// <summary>A connection that a listener accepted, open already.</summary>
        public TerminalLink(TcpClient accepted)
        {
            tcpClient = accepted;
            stream = accepted.GetStream();
        }

        /// <summary>Baud as given, else 115200; a baud that is not a number makes a link that does not open.</summary>
        public static TerminalLink Serial(string portName, string baudRate)
        {
            int baud = 115200;
            if (string.IsNullOrEmpty(baudRate) || int.TryParse(baudRate, out baud))
                return new TerminalLink(new SerialPort(portName, baud));
            return new TerminalLink((SerialPort)null);
        }

        public bool Open()
        {
            try
            {
                if (serialPort != null)
                {
                    serialPort.Open();
                    stream = serialPort.BaseStream;
                }
                else if (host != null)
                {
                    tcpClient = new TcpClient();
                    tcpClient.Connect(host, tcpPort);
                    stream = tcpClient.GetStream();
                }
            }
            catch (Exception)
            {
                Close();
            }
            if (closed)
                stream = null;
            return stream != null;
        }

        /// <summary>
        /// Sends RQ{PR 000000, AM amount} after discarding what waits on the line, and reads the
        /// answer's inner fields.
        /// </summary>
        public LinkResult Purchase(string amount, int timeout, out Dictionary<string, string> answer)
        {
            answer = null;
            if (stream == null)
                return LinkResult.NotOpened;
            try
            {
                int waiting;
                while ((waiting = Available()) > 0)
                    stream.Read(new byte[waiting], 0, waiting);
                Send(Field("RQ", Field("PR", "000000") + Field("AM", amount)));
                string text = Receive(timeout);
                if (text == null)
                    return LinkResult.TimedOut;
                answer = Fields(text);
                return LinkResult.Answered;
            }
            catch (Exception)
            {
                return LinkResult.Broken;
            }
        }

        public void Send(string text)
        {
            byte[] frame = TextEncoding.GetBytes(text.Length.ToString("0000") + text);
            stream.Write(frame, 0, frame.Length);
        }

        /// <summary>One frame's text; null when it has not come within the timeout (Timeout.Infinite waits on).</summary>
        public string Receive(int timeout)
        {
            DateTime deadline = timeout == Timeout.Infinite ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds(timeout);
            byte[] length = ReadBytes(4, deadline);
            if (length == null)
                return null;
            byte[] text = ReadBytes(int.Parse(Encoding.ASCII.GetString(length)), deadline);
            return text == null ? null : TextEncoding.GetString(text);
        }

        /// <summary>Reads in short waits, so that a link closed from another thread ends the read at once.</summary>
        private byte[] ReadBytes(int count, DateTime deadline)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                if (closed)
                    throw new IOException("The link was closed.");
                int available = Available();
                if (available > 0)
                    read += stream.Read(buffer, read, Math.Min(available, count - read));
                else if (DateTime.UtcNow >= deadline)
                    return null;
                else if (tcpClient != null && tcpClient.Client.Poll(0, SelectMode.SelectRead) && tcpClient.Available == 0)
                    throw new IOException("The terminal closed the connection.");
                else
                    Thread.Sleep(10);
            }
            return buffer;
        }

        private int Available()
        {
            return serialPort != null ? serialPort.BytesToRead : tcpClient.Available;
        }

        public static string Field(string tag, string value)
        {
            return tag + value.Length.ToString("000") + value;
        }

        /// <summary>The inner fields of a frame's text, by tag.</summary>
        public static Dictionary<string, string> Fields(string text)
        {
            var fields = new Dictionary<string, string>();
            for (int at = 5; at + 5 <= text.Length;)
            {
                int length = int.Parse(text.Substring(at + 2, 3));
                fields[text.Substring(at, 2)] = text.Substring(at + 5, length);
                at += 5 + length;
            }
            return fields;
        }

        /// <summary>What the answer's RS says, in words.</summary>
        public static string Describe(Dictionary<string, string> answer)
        {
            return answer["RS"] == "00" ? "Approved" : "Refused by the terminal, code " + answer["RS"];
        }

        /// <summary>The terminal's TI (yyyyMMddHHmmss) split into date yyyyMMdd and time HHmmss.</summary>
        public static void SplitTime(string time, out string date, out string clock)
        {
            date = time.Substring(0, 8);
            clock = time.Substring(8);
        }

        public void Close()
        {
            closed = true;
            if (serialPort != null && serialPort.IsOpen)
                serialPort.Close();
            if (tcpClient != null)
                tcpClient.Close();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
