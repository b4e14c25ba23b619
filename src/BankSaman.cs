/*
 * Runs sales through the library's PosClientBase over either a network or a serial link. Every
 * purchase disposes the previous client, creates a new one with its handlers, initializes it for
 * the chosen link and waits for the terminal. It then calls BlockingTransaction, so the result
 * comes back on the calling thread before ResponseEvent is raised. The CardSwiped handler stores
 * the authorization id, which becomes the response's reference number.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.IO.Ports;
using Sep.Pc2Pos.Infrastructure;
using Sep.Pc2Pos.Infrastructure.Extensions;

namespace PosManager
{
    internal class BankSaman : IPos
    {
        private PosClientBase _posClient;
        private bool initialized;

        IPAddress ip;
        int? lanPort;
        string portName;

        bool isLanConnection;
        int timeout;

        string authorizationId;

        public event ResponseEventDelegate ResponseEvent;

        public bool CancelAvailable
        {
            get
            {
                return false;
            }
        }
        #region Constructor
        public BankSaman(IPAddress ip, int port,int timeout)
        {
            this.ip = ip;
            this.lanPort = port;
            this.timeout = timeout;
            isLanConnection = true;
        }
        public BankSaman(string portName, int timeout)
        {
            this.portName = portName;
            this.timeout = timeout;
            isLanConnection = false;
        }
        /// <summary>
        /// Disposes the last client if the object is collected while it still holds one.
        /// </summary>
        ~BankSaman()
        {
            if (_posClient != null)
                _posClient.Dispose();
            _posClient = null;
        }
        #endregion

        private void Initialize()
        {

            // A new client is created and its handlers are attached on every purchase; the previous
            // one is disposed first, so that its link does not hold the port.
            if (_posClient != null)
                _posClient.Dispose();
            _posClient = new PosClientBase();
            _posClient.CardSwiped += _PosClient_CardSwiped;
            _posClient.PosResultReceived += _PosClient_PosResultReceived;
            _posClient.ErrorReceived += _PosClient_ErrorReceived;


            AccountType accountType = AccountType.NotDefined;
            ClientLanguage clientLanguage = ClientLanguage.NotDefined;


            if (isLanConnection)
            {
                // Account type and language are left as NotDefined. Init's return value alone
                // decides whether a transaction is attempted.
                initialized = _posClient.Init(accountType, clientLanguage, lanPort.Value, ip.ToString());
            }
            else
            {
                initialized = _posClient.Init(accountType, clientLanguage, portName);
            }
            if (initialized)
                _posClient.WaitForPos();
        }


        private void _PosClient_ErrorReceived(IPCPOS sender, ErrorReceivedEventArgs e)
        {

        }

        private void _PosClient_PosResultReceived(IPCPOS sender, PosResultEventArgs e)
        {
        }

        private void _PosClient_CardSwiped(IPCPOS sender, CardSwipedEventArgs e)
        {
            // The value stays in the field until a later swipe replaces it. PurchaseAsync copies
            // whatever the field holds once the blocking call returns.
            authorizationId = e.AuthorizationId;
        }

        public void PurchaseAsync(decimal amount)
        {
            Response response = new Response();
            PosResultEventArgs posResultEventArgs = null;

            List<string> parameters = new List<string>();
            List<PrintItemResult> printItems = new List<PrintItemResult>();

            Initialize();
            // The amount, written with the invariant culture, is the only transaction parameter,
            // and no print items are sent.
            parameters.Add(amount.ToString(System.Globalization.CultureInfo.InvariantCulture));

            if (initialized)
                posResultEventArgs = _posClient.BlockingTransaction(parameters, printItems, timeout);
            else
                response.ErrorDescription = "ارتباط با کارت خوان برقرار نشد ، لطفا تنظیمات و ارتباط را چک کنید";

            if (posResultEventArgs != null)
            {
                // An empty paid amount becomes 0. Any other value must parse as an integer.
                response.Amount = posResultEventArgs.PaidAmount == "" ? 0 : int.Parse(posResultEventArgs.PaidAmount);
                response.CardNumber = posResultEventArgs.ReturnPAN;
                response.DateTime = posResultEventArgs.TxnDate;
                response.ErrorCode = int.Parse(posResultEventArgs.ResponseCode);
                response.ErrorDescription = posResultEventArgs.ResponseDescription;
                response.PosType = PosType.BankSaman;
                // Success needs both the library's IsSuccessful flag and response code "00". The
                // response code is parsed into ErrorCode either way, and PosType is set only when
                // a result came back.
                response.Success = posResultEventArgs.IsSuccessful && posResultEventArgs.ResponseCode == "00";
                response.TerminalNumber = posResultEventArgs.TerminalID;
                response.TrackingNumber = posResultEventArgs.TraceNumber;
                response.ReferenseNumber = authorizationId;
            }
            ResponseEvent(PosType.BankSaman, response);

        }

        public bool CancelPurchase()
        {
            return false;
        }
    }
}
