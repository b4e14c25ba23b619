// Stand-in for Bank Shahr's PC-POS library (PAX.PCPOS), written from BankShahr's calls: one
// commander for the process, a link opened by Init and a purchase over it.
using System.Collections.Generic;
using System.Net;
using Vendors;

namespace PAX.PCPOS
{
    public class PosCommander
    {
        private static readonly PosCommander instance = new PosCommander();
        private TerminalLink link;
        private int timeout;

        public static PosCommander Instance
        {
            get { return instance; }
        }

        public bool Init(IPAddress ip, int timeout)
        {
            return Open(new TerminalLink(ip.ToString(), TerminalLink.DefaultTcpPort), timeout);
        }

        public bool Init(string portName, string baudRate, int timeout)
        {
            return Open(TerminalLink.Serial(portName, baudRate), timeout);
        }

        private bool Open(TerminalLink newLink, int timeout)
        {
            if (link != null)
                link.Close();
            link = newLink;
            this.timeout = timeout;
            return link.Open();
        }

        public Response Purchase(string payerId, string amount, bool printReceipt, string data1, string data2, string data3)
        {
            Dictionary<string, string> answer = null;
            LinkResult result = link == null ? LinkResult.NotOpened : link.Purchase(amount, timeout, out answer);
            var response = new Response { PosInformation = new PosInformation() };
            if (result == LinkResult.Answered)
            {
                response.Success = true;
                response.TransactionInfo = new TransactionInfo
                {
                    ResponseCode = answer["RS"],
                    Amount = answer["AM"],
                    PAN = answer["PN"],
                    DateTime = answer["TI"],
                    RRN = answer["RN"],
                    Stan = answer["TR"]
                };
                response.PosInformation.TerminalId = answer["TM"];
            }
            else
                response.ErrorCode = result == LinkResult.TimedOut ? 15 : 13;
            return response;
        }
    }

    public class Response
    {
        public bool Success { get; set; }
        public int ErrorCode { get; set; }
        public TransactionInfo TransactionInfo { get; set; }
        public PosInformation PosInformation { get; set; }
    }

    public class TransactionInfo
    {
        public string ResponseCode { get; set; }
        public string Amount { get; set; }
        public string PAN { get; set; }
        public string DateTime { get; set; }
        public string RRN { get; set; }
        public string Stan { get; set; }
    }

    public class PosInformation
    {
        public string TerminalId { get; set; }
    }
}
