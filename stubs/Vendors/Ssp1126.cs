// Stand-in for Bank Ayandeh's PC-POS library (SSP1126.PcPos), written from BankAyandeh's calls:
// a purchase starts on its own thread and its result comes back once through PosResultReceived.
using System;
using System.Collections.Generic;
using System.Threading;
using SSP1126.PcPos.BaseClasses;
using Vendors;

namespace SSP1126.PcPos.Infrastructure
{
    public enum ResponseLanguage { ZError }

    public enum AsyncType { Asynchronous }

    public enum TransactionType { None, Purchase }

    public class PcPosFactory
    {
        private string ip;
        private string portName;
        private int timeout = TerminalLink.DefaultTimeout;
        private TransactionType lastTransaction;

        public event Action<PosResult> PosResultReceived;
        public event Action<PosResult> CardSwiped;

        public void SetLan(string ip)
        {
            this.ip = ip;
            portName = null;
        }

        public void SetCom(string portName)
        {
            this.portName = portName;
            ip = null;
        }

        public void Initialization(ResponseLanguage language, int timeout, AsyncType asyncType)
        {
            this.timeout = timeout;
        }

        public TransactionType GetTransactionType()
        {
            return lastTransaction;
        }

        public void PcStarterPurchase(string amount, string paymentId, string additionalData, string merchantData)
        {
            lastTransaction = TransactionType.Purchase;
            TerminalLink link = ip != null ? new TerminalLink(ip, TerminalLink.DefaultTcpPort) : TerminalLink.Serial(portName, null);
            int timeout = this.timeout;
            new Thread(() =>
            {
                var posResult = new PosResult { PaidAmount = amount };
                using (link)
                {
                    Dictionary<string, string> answer = null;
                    LinkResult result = link.Open() ? link.Purchase(amount, timeout, out answer) : LinkResult.NotOpened;
                    if (result == LinkResult.Answered)
                    {
                        posResult.ResponseCode = answer["RS"];
                        posResult.ResponseDescription = TerminalLink.Describe(answer);
                        posResult.PaidAmount = answer["AM"];
                        posResult.CardNumberMask = answer["PN"];
                        posResult.TxnDate = answer["TI"];
                        posResult.RRN = answer["RN"];
                        posResult.TerminalId = answer["TM"];
                        posResult.TraceNumber = answer["TR"];
                        if (CardSwiped != null)
                            CardSwiped(posResult);
                    }
                    else if (result == LinkResult.NotOpened)
                    {
                        posResult.ResponseCode = "-2";
                        posResult.ResponseDescription = "The link to the terminal could not be opened";
                    }
                    else
                    {
                        posResult.ResponseCode = "-1";
                        posResult.ResponseDescription = "The terminal did not answer in time";
                    }
                }
                if (PosResultReceived != null)
                    PosResultReceived(posResult);
            }) { IsBackground = true }.Start();
        }
    }
}

namespace SSP1126.PcPos.BaseClasses
{
    public class PosResult
    {
        public string ResponseCode { get; set; }
        public string PaidAmount { get; set; }
        public string CardNumberMask { get; set; }
        public string TxnDate { get; set; }
        public string RRN { get; set; }
        public string TerminalId { get; set; }
        public string TraceNumber { get; set; }
        public string ResponseDescription { get; set; }
    }
}
