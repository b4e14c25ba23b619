/*
 * Runs sales on a terminal over a serial port through the library's PcPosBusiness object,
 * asynchronously. PurchaseAsync creates that object once and clears the data left from the
 * previous sale. It then sets the amount, timeouts and port and starts AsyncSaleTransaction. The
 * outcome arrives through OnSaleResult, whose handler fills the shared response field and raises
 * ResponseEvent. A failure while starting the sale is reported straight away with the exception
 * message, and CancelPurchase asks the library to abort the running operation.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO.Ports;
using Sadad.PcPos.Core;

namespace PosManager
{
    internal class BankMelli : IPos
    {
        #region Init

        bool initialized = false;
        IPAddress ip;
        int timeout;
        string portName;
        string baudRate;
        bool isLanConnection;
        public PcPosBusiness PcPos;
        public PcPosDiscovery SearchPos = new PcPosDiscovery();
        public event ResponseEventDelegate ResponseEvent;

        /// <summary>
        /// Millisecond timeouts handed to the library on every sale. The constructor replaces the
        /// first response timeout with its own timeout; the other two stay at 5000.
        /// </summary>
        int[] retryTimeOut = new int[3] { 5000, 5000, 5000 };
        int[] responseTimeout=new int[3] { 120000, 5000, 5000 };
        /// <summary>
        /// Replaced at the start of each sale and filled later by OnSaleResult, so the handler
        /// writes into the object created by the most recent PurchaseAsync.
        /// </summary>
        Response response = new Response();
        public bool CancelAvailable
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// اگر دستگاه پوز به صورت سریال (کابلی) متصل شود از این سازنده استفاده شود 
        /// </summary>
        /// <param name="portName"></param>
        /// <param name="baudRate"></param>
        public BankMelli(string portName, string baudRate, int timeout)
        {
            isLanConnection = false;
            this.portName = portName;
            this.baudRate = baudRate;
            this.timeout = timeout;
            responseTimeout[0] = timeout;
        }
      

        
        /// <summary>
        /// مقدار دهی های اولیه شی پوز 
        /// </summary>
        private void Initialize()
        {
            
            if (!initialized)
            {
                CreatePcPosObject();
                // Clearing the stored amount, bill, card, merchant, sale and order data keeps
                // values from an earlier transaction out of the next request.
                PcPos.ClearAmount();
                PcPos.ClearBillInfo();
                PcPos.ClearCardInfo();
                PcPos.ClearMultiMerchantsData();
                PcPos.ClearMultiSaleId();
                PcPos.ClearOrderId();
                PcPos.ClearSaleId();

                initialized = true;
            }

        }
        #endregion
        #region Request and Response

        /// <summary>
        /// ارسال درخواست خرید به دستگاه پوز
        /// </summary>
        public void PurchaseAsync(decimal amount)
        {
            if (!initialized)
            {
                Initialize();
            }
            if (initialized)
            {
                try
                {
                    response = new Response();
                    CreatePcPosObject();
                    PcPos.ClearAmount();
                    PcPos.ClearBillInfo();
                    PcPos.ClearCardInfo();
                    PcPos.ClearMultiMerchantsData();
                    PcPos.ClearMultiSaleId();
                    PcPos.ClearOrderId();
                    PcPos.ClearSaleId();
                    PcPos.Amount = amount.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    PcPos.RetryTimeOut = retryTimeOut;
                    PcPos.ResponseTimeOut = responseTimeout;
                    PcPos.ComPortName = portName;
                    // The connection type is fixed to a COM port, matching the serial-only
                    // constructor.
                    PcPos.ConnectionType = PcPosConnectionType.Com;
                    PcPos.AsyncSaleTransaction();
                }
                catch (Exception ex)
                {
                    response.ErrorDescription = ex.Message;
                    ResponseEvent(PosType.BankMelli, response);
                }
            }
        }

      

        private void PcPos_OnSaleResult(object sender, PosResult e)
        {
            try
            {
                // Both "0" and "00" count as approval. The amount and other fields are copied for
                // failed sales too. If int.Parse on the amount throws, the fields after it stay
                // unset and the exception text becomes the description.
                response.Success = e.ResponseCode == "0"||e.ResponseCode=="00";
                response.Amount = int.Parse(e.Amount);
                response.CardNumber = e.CardNo;
                response.DateTime = e.TransactionDate + " " + e.TransactionTime;
                response.ReferenseNumber = e.Rrn;
                response.TrackingNumber = e.TransactionNo;
                response.TerminalNumber = e.TerminalId;
                if (!response.Success)
                {
                    response.ErrorDescription = e.PcPosStatus + Environment.NewLine + e.ResponseCodeMessage;
                    // Trimming removes the line break left when one part is empty; for example, an
                    // empty status with message "X" gives "X".
                    response.ErrorDescription = response.ErrorDescription.Trim(new char[] { '\r', '\n' });
                }
            }
            catch (Exception ex)
            {
                response.ErrorDescription = ex.Message;
            }
            ResponseEvent(PosType.BankMelli, response);
        }

        private void CreatePcPosObject()
        {
            if (PcPos == null)
            {
                PcPos = new PcPosBusiness();
                PcPos.OnSaleResult += new EventHandler<PosResult>(PcPos_OnSaleResult);
            }
        }
        #endregion
        public bool CancelPurchase()
        {
            // Needs PcPos, which exists only after the first purchase. Returns true once the abort
            // has been requested, without waiting for the sale's result.
            PcPos.AbortPcPosOperation();
            return true;
        }

       
    }
}
