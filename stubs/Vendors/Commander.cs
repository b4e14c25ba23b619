// Stand-in for Bank Sepah's PC-POS library (Commander, TosanProtocol), written from BankSepah's
// calls: Init opens the serial port and Purchase makes a purchase over it.
using System.Collections.Generic;
using Commander.Bean;
using TosanProtocol.Enums;
using Vendors;

namespace Commander
{
    public class POSManager
    {
        private TerminalLink link;
        private int timeout;

        public bool Init(string portName, string baudRate, int timeout)
        {
            link = TerminalLink.Serial(portName, baudRate);
            this.timeout = timeout;
            return link.Open();
        }

        public ResponseBean Purchase(string amount, string payerId, CodePages codePage, PrintTypes printType)
        {
            Dictionary<string, string> answer = null;
            LinkResult result = link == null ? LinkResult.NotOpened : link.Purchase(amount, timeout, out answer);
            if (result != LinkResult.Answered)
                return new ResponseBean { ErrorCode = result == LinkResult.TimedOut ? 2 : 1 };
            return new ResponseBean
            {
                Success = true,
                TransactionInfo = new TransactionInfo
                {
                    ReasonCode = answer["RS"],
                    RRN = answer["RN"],
                    Amount = answer["AM"],
                    PAN = answer["PN"],
                    TransactionDateTime = answer["TI"],
                    TerminalCode = answer["TM"]
                }
            };
        }
    }
}

namespace Commander.Bean
{
    public class ResponseBean
    {
        public bool Success { get; set; }
        public int ErrorCode { get; set; }
        public TransactionInfo TransactionInfo { get; set; }
    }

    public class TransactionInfo
    {
        public string ReasonCode { get; set; }
        public string RRN { get; set; }
        public string Amount { get; set; }
        public string PAN { get; set; }
        public string TransactionDateTime { get; set; }
        public string TerminalCode { get; set; }
    }
}

namespace TosanProtocol.Enums
{
    public enum CodePages { Arabic }

    public enum PrintTypes { JustVendor }
}
