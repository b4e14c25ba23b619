// Stand-in for Bank Saman's PC-POS library (Sep.Pc2Pos), written from BankSaman's calls: Init
// keeps the settings, WaitForPos opens the link and BlockingTransaction makes a purchase over it.
using System;
using System.Collections.Generic;
using System.Net;
using Sep.Pc2Pos.Infrastructure.Extensions;
using Vendors;

namespace Sep.Pc2Pos.Infrastructure
{
    public interface IPCPOS
    {
    }

    public delegate void PosEventHandler<TEventArgs>(IPCPOS sender, TEventArgs e);

    public class PosClientBase : IPCPOS, IDisposable
    {
        private TerminalLink link;

        public event PosEventHandler<CardSwipedEventArgs> CardSwiped;
        public event PosEventHandler<PosResultEventArgs> PosResultReceived;
        public event PosEventHandler<ErrorReceivedEventArgs> ErrorReceived;

        public bool Init(AccountType accountType, ClientLanguage language, int port, string ip)
        {
            IPAddress address;
            if (port <= 0 || port > 65535 || !IPAddress.TryParse(ip, out address))
                return false;
            link = new TerminalLink(ip, port);
            return true;
        }

        public bool Init(AccountType accountType, ClientLanguage language, string portName)
        {
            if (string.IsNullOrEmpty(portName))
                return false;
            link = TerminalLink.Serial(portName, null);
            return true;
        }

        public void WaitForPos()
        {
            if ((link == null || !link.Open()) && ErrorReceived != null)
                ErrorReceived(this, new ErrorReceivedEventArgs());
        }

        public PosResultEventArgs BlockingTransaction(List<string> parameters, List<PrintItemResult> printItems, int timeout)
        {
            Dictionary<string, string> answer;
            if (link == null || link.Purchase(parameters[0], timeout, out answer) != LinkResult.Answered)
                return null;
            if (CardSwiped != null)
                CardSwiped(this, new CardSwipedEventArgs { AuthorizationId = answer["RN"] });
            var result = new PosResultEventArgs
            {
                PaidAmount = answer["AM"],
                ReturnPAN = answer["PN"],
                TxnDate = answer["TI"],
                ResponseCode = answer["RS"],
                ResponseDescription = TerminalLink.Describe(answer),
                IsSuccessful = answer["RS"] == "00",
                TerminalID = answer["TM"],
                TraceNumber = answer["TR"]
            };
            if (PosResultReceived != null)
                PosResultReceived(this, result);
            return result;
        }

        public void Dispose()
        {
            if (link != null)
                link.Close();
        }
    }

    public class CardSwipedEventArgs : EventArgs
    {
        public string AuthorizationId { get; set; }
    }

    public class PosResultEventArgs : EventArgs
    {
        public string PaidAmount { get; set; }
        public string ReturnPAN { get; set; }
        public string TxnDate { get; set; }
        public string ResponseCode { get; set; }
        public string ResponseDescription { get; set; }
        public bool IsSuccessful { get; set; }
        public string TerminalID { get; set; }
        public string TraceNumber { get; set; }
    }

    public class ErrorReceivedEventArgs : EventArgs
    {
    }

    public class PrintItemResult
    {
    }
}

namespace Sep.Pc2Pos.Infrastructure.Extensions
{
    public enum AccountType { NotDefined }

    public enum ClientLanguage { NotDefined }
}
