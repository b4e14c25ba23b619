// Stand-in for Bank Melli's PC-POS library (Sadad.PcPos.Core), written from BankMelli's calls:
// a sale starts on its own thread, its result comes back once through OnSaleResult, and
// AbortPcPosOperation ends a sale that waits for the terminal.
using System;
using System.Collections.Generic;
using System.Threading;
using Vendors;

namespace Sadad.PcPos.Core
{
    public enum PcPosConnectionType { Com }

    /// <summary>Stand-in only: the terminal search that BankMelli creates and does not call.</summary>
    public class PcPosDiscovery
    {
    }

    public class PcPosBusiness
    {
        private TerminalLink link;
        private volatile bool aborted;

        public event EventHandler<PosResult> OnSaleResult;

        public string Amount { get; set; }
        public int[] RetryTimeOut { get; set; }
        public int[] ResponseTimeOut { get; set; }
        public string ComPortName { get; set; }
        public PcPosConnectionType ConnectionType { get; set; }

        public void ClearAmount()
        {
            Amount = null;
        }

        // The stand-in keeps no bill, card, merchant, sale or order data, so these have nothing to clear.
        public void ClearBillInfo() { }
        public void ClearCardInfo() { }
        public void ClearMultiMerchantsData() { }
        public void ClearMultiSaleId() { }
        public void ClearOrderId() { }
        public void ClearSaleId() { }

        public void AsyncSaleTransaction()
        {
            string amount = Amount;
            string portName = ComPortName;
            int timeout = ResponseTimeOut != null ? ResponseTimeOut[0] : TerminalLink.DefaultTimeout;
            TerminalLink saleLink = TerminalLink.Serial(portName, null);
            aborted = false;
            link = saleLink;
            new Thread(() =>
            {
                var posResult = new PosResult { Amount = amount };
                using (saleLink)
                {
                    Dictionary<string, string> answer = null;
                    LinkResult result = saleLink.Open() ? saleLink.Purchase(amount, timeout, out answer) : LinkResult.NotOpened;
                    if (aborted)
                    {
                        posResult.PcPosStatus = "Canceled";
                        posResult.ResponseCodeMessage = "The sale was cancelled";
                    }
                    else if (result == LinkResult.Answered)
                    {
                        posResult.ResponseCode = answer["RS"];
                        posResult.PcPosStatus = "Done";
                        posResult.ResponseCodeMessage = TerminalLink.Describe(answer);
                        posResult.Amount = answer["AM"];
                        posResult.CardNo = answer["PN"];
                        string date, time;
                        TerminalLink.SplitTime(answer["TI"], out date, out time);
                        posResult.TransactionDate = date;
                        posResult.TransactionTime = time;
                        posResult.Rrn = answer["RN"];
                        posResult.TransactionNo = answer["TR"];
                        posResult.TerminalId = answer["TM"];
                    }
                    else
                        posResult.PcPosStatus = result == LinkResult.NotOpened ? "Port " + portName + " could not be opened"
                            : result == LinkResult.TimedOut ? "The terminal did not answer in time" : "The link to the terminal broke";
                }
                if (OnSaleResult != null)
                    OnSaleResult(this, posResult);
            }) { IsBackground = true }.Start();
        }

        public void AbortPcPosOperation()
        {
            aborted = true;
            if (link != null)
                link.Close();
        }
    }

    public class PosResult
    {
        public string ResponseCode { get; set; }
        public string Amount { get; set; }
        public string CardNo { get; set; }
        public string TransactionDate { get; set; }
        public string TransactionTime { get; set; }
        public string Rrn { get; set; }
        public string TransactionNo { get; set; }
        public string TerminalId { get; set; }
        public string PcPosStatus { get; set; }
        public string ResponseCodeMessage { get; set; }
    }
}
