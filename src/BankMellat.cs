/*
 * Drives a terminal through the POS_PC_v3 Transaction class over either a TCP/IP or a serial link.
 * The first purchase builds the connection settings and a Transaction object, and later purchases
 * reuse them. Each purchase blocks inside Debits_Goods_And_Service until the terminal answers. It
 * then maps the result into a Response and raises ResponseEvent on the calling thread before
 * returning, so PurchaseAsync does its work synchronously. Failures get a text from
 * GetErrorDescription, which maps the library's numeric return codes to fixed messages.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO.Ports;
using POS_PC_v3;

namespace PosManager
{
    public class BankMellat : IPos
    {
        #region Init

        /// <summary>
        /// Set once the Transaction object exists and never cleared, so the connection chosen at
        /// construction stays in use for the object's lifetime.
        /// </summary>
        bool initialized = false;
        IPAddress ip;
        int timeout;
        int? lanPort;
        string portName;
        string baudRate;
        bool isLanConnection;
        Transaction txn;
        /// <summary>
        /// Filled by Initialize with either the TCP/IP or the serial settings and then handed to
        /// the Transaction constructor.
        /// </summary>
        Transaction.Connection _ConnectionInfo;

        public event ResponseEventDelegate ResponseEvent;

        /// <summary>
        /// Cancellation is not offered. CancelPurchase returns false without contacting the
        /// terminal.
        /// </summary>
        public bool CancelAvailable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// اگر دستگاه پوز به صورت سریال (کابلی) متصل شود از این سازنده استفاده شود 
        /// </summary>
        /// <param name="portName"></param>
        /// <param name="baudRate"></param>
        public BankMellat(string portName, string baudRate, int timeout)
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
        public BankMellat(IPAddress ip, int port, int timeout)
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
                // Only the fields of the chosen link type are filled; the other group keeps its
                // default values.
                _ConnectionInfo = new Transaction.Connection();
                if (isLanConnection)
                {
                    _ConnectionInfo.CommunicationType = "TCP/IP";
                    _ConnectionInfo.POS_IP = ip.ToString();
                    // lanPort always holds a value here, because only the network constructor sets
                    // isLanConnection to true.
                    _ConnectionInfo.POS_PORTtcp = lanPort.Value;
                }
                else
                { 
                    _ConnectionInfo.CommunicationType = "SERIAL";
                    _ConnectionInfo.PC_PORT_Name = portName;
                    // The baud rate string is parsed here, so a non-numeric value throws on the
                    // first purchase rather than in the constructor. The timeout is used only as
                    // the serial read timeout; in TCP/IP mode it is not passed on.
                    _ConnectionInfo.PC_PORT_BaudRate = int.Parse(baudRate);
                    _ConnectionInfo.PC_PORT_ReadTimeout = timeout;
                }
                txn = new Transaction(_ConnectionInfo);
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
            Response response = new Response();
            if (initialized)
            {
                // The first argument is always "1" and the last three are empty. The amount is
                // written with the invariant culture, so 25000m becomes "25000".
                var res = txn.Debits_Goods_And_Service("1", amount.ToString(System.Globalization.CultureInfo.InvariantCulture), "", "", "");
                // Return code 100 is the only value this code treats as success. Every other code
                // goes to ErrorCode, with a text from GetErrorDescription.
                if (res.ReturnCode == 100)
                {
                    response.Success = true;
                    response.Amount = int.Parse(res.TotalAmount);
                    // The card field is the PAN value followed by twelve asterisks.
                    response.CardNumber = res.PAN+"************";
                    response.DateTime = res.TransactionDate + " " + res.TransactionTime;
                    // Parsing to long and formatting back drops leading zeros, so "000012345678"
                    // becomes "12345678". A non-numeric value throws here, and the same applies to
                    // the trace and terminal numbers below.
                    response.ReferenseNumber = long.Parse(res.SerialTransaction).ToString("");
                    response.TrackingNumber = long.Parse(res.TraceNumber).ToString("");
                    response.TerminalNumber = long.Parse(res.TerminalNo).ToString("");
                }
                else
                {
                    response.ErrorCode = res.ReturnCode;
                    response.ErrorDescription = GetErrorDescription(res);
                }
            }
            // Raised after the blocking call has returned, for both successful and failed results.
            ResponseEvent(PosType.BankMellat, response);
        }
        #endregion

        #region Utilities

        /// <summary>
        /// گرفتن شرح خطا متناظر با کد خطای دستگاه
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public string GetErrorDescription(POS_PC_v3.Result response)
        {
            var errorDescription = "";
            switch (response.ReturnCode)
            {
                #region Case
                case 101: errorDescription = @"سایز پیام دریافتی از پوز نامعتبر است"; break;
                case 102: errorDescription = @"پیام دریافتی از پی سی نامعتبراست"; break;
                case 103: errorDescription = @"نوع تراکنش دریافتی از پوز در پاسخ نامعتبر است"; break;
                case 104: errorDescription = @"مبلغ وارد شده یا مبلغ دریافتی از پوز در پاسخ نامعتبر است"; break;
                case 105: errorDescription = @"شناسه پرداخت وارد شده نامعتبر است"; break;
                case 106: errorDescription = @"انتظار برای دریافت پاسخ از پوز در پورت سریال نامعتبر است"; break;
                case 107: errorDescription = @"زمان انتظار برای دریافت داده ها از پوز در پورت سریال به پایان رسید"; break;
                case 108: errorDescription = @"تراکنش ناموفق: پاسخی از سرور دریافت نشد"; break;
                case 109: errorDescription = @"تراکنش ناموفق: موجودی کافی نیست، سرور پایین است یا غیره"; break;
                case 110: errorDescription = @"تراکنش ناموفق: خطای پرینتر"; break;
                case 111: errorDescription = @"تراکنش ناموفق: خطای ارتباط"; break;
                case 112: errorDescription = @"تراکنش ناموفق: خطا در ارسال تسویه، ریورسال یا ایجاد تراکنش"; break;
                case 113: errorDescription = @"نام پورت سریال وارد شده نامعتبر است"; break;
                case 114: errorDescription = @"تراکنش ناموفق: توسط کاربر کنسل شد"; break;
                case 115: errorDescription = @"شناسه قبض وارد شده نامعتبر است"; break;
                case 116: errorDescription = @"شناسه پرداخت وارد شده نامعتبر است"; break;
                case 117: errorDescription = @"خطا در بازکردن پورت سریال"; break;
                case 118: errorDescription = @"خطای امنیتی: خطا در ارسال اطلاعات روی پورت سریال"; break;
                case 119: errorDescription = @"پورت انتخاب شده، پورت سریال نمی باشد"; break;
                case 120: errorDescription = @"یک یا چند مشخصه پورت سریال نامعتبر است"; break;
                case 121: errorDescription = @"آرگومان های متد نامعتبر است: نام پورت سریال نامعتبر است"; break;
                case 122: errorDescription = @"خطا در ارسال اطلاعات روی پوز"; break;
                case 123: errorDescription = @"خطای پایان زمان در ارسال اطلاعات روی پورت سریال"; break;
                case 124: errorDescription = @"کارت روی پوز کشیده نشده است"; break;
                case 125: errorDescription = @"شناسه حساب نامعتبر است"; break;
                case 126: errorDescription = @"شناسه حساب دریافتی از پی سی برای تراکنش پرداخت نامعتبر است"; break;
                case 127: errorDescription = @"شناسه حساب دریافتی از پوز برای تراکنش پرداخت نامعتبر است"; break;
                case 128: errorDescription = @"مبلغ دریافتی از پی سی نامعتبر است"; break;
                case 129: errorDescription = @"شماره پیگیری دریافتی از پوز نامعتبر است"; break;
                case 130: errorDescription = @"شناسه قبض دریافتی از پی سی نامعتبر است"; break;
                case 131: errorDescription = @"شناسه پرداخت دریافتی از پی سی نامعتبر"; break;
                case 132: errorDescription = @"داده های اضافی دریافتی از پی سی نامعتبر است"; break;
                case 133: errorDescription = @"مبلغ کل دریافتی از پی سی در تراکنش پرداخت چندوجهی نامعتبر است"; break;
                case 134: errorDescription = @"داده های دریافتی از پی سی تایید نشد"; break;
                case 161: errorDescription = @"داده های پرداخت چندوجهی نامعتبر است"; break;
                case 162: errorDescription = @"مبلغ وارد شده در پرداخت چندحسابی نامعتبر است"; break;
                case 163: errorDescription = @"شماره پیگیری وارد شده نامعتبر است"; break;
                case 164: errorDescription = @"داده های رسیده به پوز یا پی سی نامعتبر است"; break;
                case 165: errorDescription = @"نوع اتصال وارد شده نامعتبر است"; break;
                case 166: errorDescription = @"پورت وارد شده نامعتبر است"; break;
                case 167: errorDescription = @"زمان وارد شده برای دریافت اطلاعات از پوز نامعتبر است"; break;
                case 168: errorDescription = @"خطا در ساخت سوکت"; break;
                case 169: errorDescription = @"خطا در ارسال اطلاعات از پوز"; break;
                case 170: errorDescription = @"خطا در دریافت اطلاعات از پوز"; break;
                case 171: errorDescription = @"خطا در فرمت پیام پذیرنده"; break;
                case 172: errorDescription = @"خطا در آماده سازی اطلاعات برای ارسال"; break;
                case 173: errorDescription = @"خطا در دریافت اطلاعات از پوز"; break;
                case 174: errorDescription = @"خطا در دریافت اطلاعات از پوز"; break;
                case 175: errorDescription = @"خطا در محاسبه سی ار سی"; break;
                case 176: errorDescription = @"داده های اضافی پذیرنده نامعتبر است"; break;
                case 200: errorDescription = @"خطاهای دیگر"; break;
                #endregion
            }
            return errorDescription;
        }
        #endregion

        public bool CancelPurchase()
        {
            return false;
        }
    }
}
