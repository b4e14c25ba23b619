/*
 * Adapts a card-terminal library's factory object to the IPos interface for either a network or a
 * serial link. Each purchase clears the initialized flag and reruns Initialize. Initialize creates
 * the factory and attaches its handlers once, points it at the IP address or the port name, and
 * starts it in asynchronous mode. The purchase call returns at once. The result arrives later
 * through PosResultReceived, whose handler turns it into a Response and raises ResponseEvent.
 */
using System;
using System.Net;
using System.Collections.Generic;
using SSP1126.PcPos.BaseClasses;
using SSP1126.PcPos.Infrastructure;

namespace PosManager
{
    public class BankAyandeh : IPos
    {
        #region Init

        /// <summary>
        /// Cleared at the start of every purchase, so the link settings and additionalData are
        /// applied again before each request.
        /// </summary>
        private bool initialized;
        IPAddress ip;
        int timeout;
        int? lanPort;
        string portName;
        string baudRate;
        bool isLanConnection;
        /// <summary>
        /// Created once on first use and then reused. Its handlers are attached only when it is
        /// created, so repeated Initialize calls do not add more subscriptions.
        /// </summary>
        PcPosFactory _PcPosFactory;
        public event ResponseEventDelegate ResponseEvent;
        string additionalData;

        /// <summary>
        /// اگر دستگاه پوز به صورت سریال (کابلی) متصل شود از این سازنده استفاده شود 
        /// </summary>
        /// <param name="portName"></param>
        /// <param name="baudRate"></param>
        public BankAyandeh(string portName, string baudRate, int timeout)
        {
            isLanConnection = false;
            this.portName = portName;
            this.baudRate = baudRate;
            this.timeout = timeout;
        }

        /// <summary>
        /// اگر دستگاه پوز به صورت شبکه متصل شود از این سازنده استفاده شود 
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        public BankAyandeh(IPAddress ip, int port, int timeout)
        {
            this.ip = ip;
            this.lanPort = port;
            this.timeout = timeout;
            isLanConnection = true;
        }

        /// <summary>
        /// مقدار دهی های اولیه شی پوز 
        /// </summary>
        private void Initialize()
        {
            if (!initialized)
            {
                if (_PcPosFactory == null)
                {
                    _PcPosFactory = new PcPosFactory();
                    _PcPosFactory.PosResultReceived += _PcPosFactory_PosResultReceived;
                    _PcPosFactory.CardSwiped += _PcPosFactory_CardSwiped;
                }

                if (isLanConnection)
                {
                    _PcPosFactory.SetLan(ip.ToString());
                }
                else
                {
                    _PcPosFactory.SetCom(portName);
                }
                // Asynchronous mode means PcStarterPurchase returns before the terminal answers,
                // and the outcome comes through PosResultReceived. The timeout is passed on as
                // given to the constructor.
                _PcPosFactory.Initialization(ResponseLanguage.ZError, timeout, AsyncType.Asynchronous);

                // Sent unchanged as the additional-data argument of every purchase request.
                additionalData = @"<?xml version=""1.0"" encoding=""utf-16""?><List><print><item>123</item><value>a</value><alignment>0</alignment><receipttype>0</receipttype></print><print><item>456</item><value>c</value><alignment>1</alignment><receipttype>1</receipttype></print></List>";

                initialized = true;
            }
        }

        private void _PcPosFactory_CardSwiped(PosResult posResult)
        {
        }

        /// <summary>
        /// Runs when the factory reports a result. Response code "00" counts as success and fills
        /// the amount, masked card, date, reference, terminal and trace fields. Any other code is
        /// parsed as an integer into ErrorCode, together with the library's description. PaidAmount
        /// goes through int.Parse, so "150000" becomes 150000 and a non-numeric value throws.
        /// </summary>
        private void _PcPosFactory_PosResultReceived(PosResult posResult)
        {
            _PcPosFactory.GetTransactionType();
            Response response = new Response();
            response.PosType = PosType.BankAyandeh;
            if (posResult.ResponseCode == "00")
            {
                response.Success = true;
                response.Amount = int.Parse(posResult.PaidAmount);
                response.CardNumber = posResult.CardNumberMask;
                response.DateTime = posResult.TxnDate;
                response.ReferenseNumber = posResult.RRN;
                response.TerminalNumber = posResult.TerminalId;
                response.TrackingNumber = posResult.TraceNumber;
            }
            else
            {
                response.ErrorCode = int.Parse(posResult.ResponseCode);

           
                response.ErrorDescription = posResult.ResponseDescription;
            }
            // The event is raised from this handler, on the thread that raised PosResultReceived
            // rather than on the thread that started the purchase.
            ResponseEvent(PosType.BankAyandeh, response);
        }
        #endregion

        /// <summary>
        /// Cancellation is not offered. CancelPurchase likewise returns false without contacting
        /// the terminal.
        /// </summary>
        public bool CancelAvailable
        {
            get
            {
                return false;
            }
        }

        public bool CancelPurchase()
        {
            return false;
        }

        /// <summary>
        /// ارسال درخواست خرید به دستگاه پوز
        /// </summary>
        public void PurchaseAsync(decimal amount)
        {
            initialized = false;
            Initialize();
            if (initialized)
            {
                // The invariant culture keeps the amount text free of the current culture's
                // separators; a whole value such as 15000m gives "15000".
                _PcPosFactory.PcStarterPurchase(amount.ToString(System.Globalization.CultureInfo.InvariantCulture), string.Empty, additionalData, "");
            }
        }
    }
}
