/*
 * Runs sales over a serial port through the library's POSManager. The first purchase creates the
 * manager and calls Init. If Init returns false, the next purchase tries again with a new manager.
 * Purchase blocks until the terminal answers, and the result is mapped into a Response and raised
 * through ResponseEvent on the calling thread.
 */
using System;
using System.Net.Sockets;
using System.IO.Ports;
using Commander;
using TosanProtocol.Enums;

namespace PosManager
{
    internal class BankSepah : IPos
    {
        #region Init

        string portName;
        string baudRate;
        int timeout;
        POSManager _posManager;
        bool initialized;
        public event ResponseEventDelegate ResponseEvent;

        public bool CancelAvailable
        {
            get
            {
                return false;
            }
        }


        public BankSepah(string portName, string baudRate, int timeout)
        {
            this.portName = portName;
            this.timeout = timeout;
            this.baudRate = baudRate;
        }
        ~BankSepah()
        {
            _posManager = null;
        }

        /// <summary>
        /// مقدار دهی های اولیه شی پوز 
        /// </summary>
        private void Initialize()
        {
            _posManager = new POSManager();
            // The baud rate is passed on as the original string and the timeout as given. Init's
            // result is kept, so a later purchase skips setup once it has succeeded.
            initialized = _posManager.Init(portName, baudRate, timeout);

        }
        #endregion

        public void PurchaseAsync(decimal amount)
        {
            Response response = new Response();
            if (!initialized)
            {
                Initialize();
            }
            if (initialized)
            {
                // The Arabic code page and vendor-only printing are fixed for every sale. The
                // amount is written with the invariant culture.
                var res = _posManager.Purchase(amount.ToString(System.Globalization.CultureInfo.InvariantCulture), "", CodePages.Arabic, PrintTypes.JustVendor);
                response.ErrorCode = res.ErrorCode;
                // The description comes from GetErrorDescription on every call, whether the sale
                // succeeded or not.
                response.ErrorDescription = GetErrorDescription(res);

                if (res.TransactionInfo != null)
                {
                    // Approval needs the library's Success flag, reason code "00" and a non-empty
                    // RRN. The RRN fills both the reference and the tracking number.
                    response.Success = res.Success && res.TransactionInfo.ReasonCode == "00" && res.TransactionInfo.RRN != "";
                    response.Amount = int.Parse(res.TransactionInfo.Amount);
                    response.CardNumber = res.TransactionInfo.PAN;
                    response.DateTime = res.TransactionInfo.TransactionDateTime;
                    response.ReferenseNumber = res.TransactionInfo.RRN;
                    response.TrackingNumber = res.TransactionInfo.RRN;
                    response.TerminalNumber = res.TransactionInfo.TerminalCode;
                }
            }
            else
            {
                response.ErrorDescription = "ارتباط با کارت خوان برقرار نشد ، لطفا تنظیمات و ارتباط را چک کنید";
            }
            ResponseEvent(PosType.BankSepah, response);

        }


        /// <summary>
        /// گرفتن شرح خطا متناظر با کد خطای دستگاه
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public string GetErrorDescription(Commander.Bean.ResponseBean response)
        {
            var errorDescription = "";
            // A reason code is looked up only when the call succeeded with error 0 and the
            // terminal gave a reason other than "00". Every other case, including a failed call,
            // gets the general message.
            if (response.Success && response.ErrorCode == 0 && response.TransactionInfo != null && response.TransactionInfo.ReasonCode != "00")
            {
                switch (int.Parse(response.TransactionInfo.ReasonCode))
                {
                    #region Case
                    case 3: errorDescription = @"از انجام تراکنش صرفنظر شد"; break;
                    case 65: errorDescription = @"کلمه عبور اشتباه وارد شده است"; break;
                    default:
                        errorDescription = "مشکلی در پرداخت با دستگاه به وجود آمده است";
                        break;
                        #endregion
                }
            }
            else
            {
                errorDescription = "مشکلی در پرداخت با دستگاه به وجود آمده است";
            }


            return errorDescription;
        }

        public bool CancelPurchase()
        {
            return false;
        }

      
    }
}
