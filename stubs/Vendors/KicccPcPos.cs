// Stand-in for IranKish's PC-POS library (Kiccc.Ing.PcPos), written from IranKish's calls: the
// serial driver opens the port in InitiateService and Sale answers with one XML element.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Xml.Linq;
using Vendors;

namespace Kiccc.Ing.PcPos
{
    public delegate void ResponseReceivedEventHandler(object sender, ResponseReceivedEventArgs e);

    public class ResponseReceivedEventArgs : EventArgs
    {
        public string Response { get; set; }
    }
}

namespace Kiccc.Ing.PcPos.Serial
{
    public enum SerialPortStopBit { One = StopBits.One }

    public enum SerialPortParity { None = Parity.None }

    public class SerialIngenico : IDisposable
    {
        private TerminalLink link;
        private string terminalId;
        private int timeout;
        private bool opened;

        public event ResponseReceivedEventHandler ResponseReceived;

        public void InitiateService(string serialNo, string acceptorId, string terminalId, string comPort, int baudRate,
            int dataBits, SerialPortStopBit stopBit, SerialPortParity parity, int timeout)
        {
            this.terminalId = terminalId;
            this.timeout = timeout;
            try
            {
                link = new TerminalLink(new SerialPort(comPort, baudRate, (Parity)parity, dataBits, (StopBits)stopBit));
                opened = link.Open();
            }
            catch (ArgumentException)
            {
                opened = false;
            }
        }

        public string Sale(string amount)
        {
            Dictionary<string, string> answer = null;
            LinkResult result = opened ? link.Purchase(amount, timeout, out answer) : LinkResult.NotOpened;
            string respCode = "-998", pan = "", rrn = "", traceNo = "", date = "", time = "", terminal = "";
            if (result == LinkResult.NotOpened)
                respCode = "-201";
            else if (result == LinkResult.Answered)
            {
                respCode = answer["TM"] != terminalId ? "-202" : answer["RS"] == "00" ? "0" : int.Parse(answer["RS"]).ToString();
                amount = answer["AM"];
                pan = answer["PN"];
                rrn = answer["RN"];
                traceNo = answer["TR"];
                terminal = answer["TM"];
                TerminalLink.SplitTime(answer["TI"], out date, out time);
            }
            string response = new XElement("Response",
                new XElement("RespCode", respCode), new XElement("Amount", amount), new XElement("Pan", pan),
                new XElement("RRN", rrn), new XElement("TraceNo", traceNo), new XElement("TransactionDate", date),
                new XElement("TransactionTime", time), new XElement("TerminalId", terminal)).ToString();
            if (ResponseReceived != null)
                ResponseReceived(this, new ResponseReceivedEventArgs { Response = response });
            return response;
        }

        public void TerminateService()
        {
            if (link != null)
                link.Close();
            opened = false;
        }

        public void Dispose()
        {
            TerminateService();
        }
    }
}
