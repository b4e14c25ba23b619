/*
 * Drives one PAX terminal through PosCommander.Instance, over LAN or a serial port depending on
 * which constructor was used, and turns each purchase result into a Response. The connection opens
 * lazily: PurchaseAsync calls Initialize until PosCommander.Init succeeds, then sends the sale. It
 * copies the device's transaction fields into the Response and takes a Persian message from
 * GetErrorDescription. The outcome is raised through ResponseEvent on the thread that called
 * PurchaseAsync, which under PosManager is its background worker thread.
 */
using PAX.PCPOS;
using System;
using System.Globalization;
using System.Net;

namespace PosManager
{
    public partial class BankShahr : IPos
    {
        private PosCommander posCommander;
        /// <summary>
        /// False until PosCommander.Init reports success. Once it is true, this class never
        /// initialises again, so later purchases skip Initialize.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Read only when isLanConnection is true; portName and baudRate are read only when it is
        /// false.
        /// </summary>
        private IPAddress ip;
        /// <summary>
        /// Passed unchanged to PosCommander.Init; PosManager forwards its caller's value here
        /// without scaling it.
        /// </summary>
        private int timeout;
        private string portName;
        private string baudRate;
        private bool isLanConnection;

        public event ResponseEventDelegate ResponseEvent;

        /// <summary>
        /// Always false, and CancelPurchase below always returns false without contacting the
        /// device.
        /// </summary>
        public bool CancelAvailable
        {
            get { return false; }
        }

        public bool CancelPurchase()
        {
            return false;
        }

        public BankShahr(IPAddress ip, int timeout)
        {
            posCommander = PosCommander.Instance;
            this.ip = ip;
            this.timeout = timeout;
            this.isLanConnection = true;
        }

        public BankShahr(string portName, string baudRate, int timeout)
        {
            posCommander = PosCommander.Instance;
            this.isLanConnection = false;
            this.portName = portName;
            this.baudRate = baudRate;
            this.timeout = timeout;
        }
        ~BankShahr()
        {
            posCommander = null;
        }

        /// <summary>
        /// Called only from PurchaseAsync while initialized is false. A failed Init leaves the flag
        /// false, so the next purchase tries again.
        /// </summary>
        private void Initialize()
        {
            if (isLanConnection)
                initialized = posCommander.Init(ip, timeout);
            else
                initialized = posCommander.Init(this.portName, this.baudRate, timeout);
        }

        public void PurchaseAsync(decimal amount)
        {
            Response posResponse = new Response();

            if (!initialized) Initialize();

            if (initialized)
            {
                // The invariant culture keeps the decimal separator a dot, e.g. 1500.50m becomes
                // "1500.50" whatever the thread's culture. The other string arguments are passed
                // empty.
                var response = posCommander.Purchase("", amount.ToString(CultureInfo.InvariantCulture),
                    true, "", "", "");

                posResponse.ErrorCode = response.ErrorCode;
                posResponse.ErrorDescription = GetErrorDescription(response);

                // Without transaction info, Success stays false and the card, amount, time and
                // reference fields keep their defaults.
                if (response.TransactionInfo != null)
                {
                    // Needs both the device-level success flag and a host code of exactly "00", so
                    // a completed exchange with a declined card still reports failure.
                    posResponse.Success = response.Success
                        && response.TransactionInfo.ResponseCode == "00";
                    // The device amount must be an integer string, or int.Parse throws. That
                    // exception leaves PurchaseAsync without raising ResponseEvent, and
                    // PosManager's InternalPurchase catches it and reports a failed response.
                    posResponse.Amount = int.Parse(response.TransactionInfo.Amount);
                    posResponse.CardNumber = response.TransactionInfo.PAN;
                    // Splits a compact timestamp at fixed positions (4, 2, 2, then three pairs),
                    // so 12345678901234 becomes 1234/56/78 90:12:34. A value shorter than 14
                    // characters makes Substring throw.
                    posResponse.DateTime =
                        response.TransactionInfo.DateTime.Substring(0, 4) + "/" +
                        response.TransactionInfo.DateTime.Substring(4, 2) + "/" +
                        response.TransactionInfo.DateTime.Substring(6, 2) + " " +
                        response.TransactionInfo.DateTime.Substring(8, 2) + ":" +
                        response.TransactionInfo.DateTime.Substring(10, 2) + ":" +
                        response.TransactionInfo.DateTime.Substring(12, 2);
                    posResponse.ReferenseNumber = response.TransactionInfo.RRN;
                    posResponse.TrackingNumber = response.TransactionInfo.Stan;
                }

                // Read whether or not transaction info came back, so the terminal id is also
                // filled in for declines.
                posResponse.TerminalNumber = response.PosInformation.TerminalId;
            }
            else
                posResponse.ErrorDescription = "ارتباط با کارت خوان برقرار نشد ، لطفا تنظیمات و ارتباط را چک کنید";

            // Raised synchronously once for each call that finishes without an exception,
            // including the failed-connection case.
            ResponseEvent(PosType.BankShahr, posResponse);
        }

        /// <summary>
        /// Chooses between two code tables. If the device succeeded (Success, ErrorCode 0,
        /// transaction info present) but the host code is not "00", the host code picks the
        /// message; otherwise the device ErrorCode does. An approved sale therefore reaches the
        /// second switch with ErrorCode 0 and gets an empty string.
        /// </summary>
        public string GetErrorDescription(PAX.PCPOS.Response response)
        {
            string description = "";

            if (response.Success
                && response.ErrorCode == 0
                && response.TransactionInfo != null
                && response.TransactionInfo.ResponseCode != "00")
            {
                // Host codes arrive as strings: "05" parses to 5 and selects case 5, while a
                // non-numeric code makes int.Parse throw. Unlisted codes fall to the default
                // message, so this branch never returns empty.
                switch (int.Parse(response.TransactionInfo.ResponseCode))
                {
                    case 1: description = "از انجام تراکنش صرفنظر شد"; break;
                    case 2: description = "شده است reverse قبلا"; break;
                    case 3: description = "پذیرنده کارت نامعتبر است"; break;
                    case 5: description = "از انجام تراکنش صرفنظر شد"; break;
                    case 6: description = "خطای داخلی رخ داده است"; break;
                    case 9: description = "سیستم مشغول است - لطفا بعدا تراکنش ارسال نمائید"; break;
                    case 10: description = "Partial Dispense"; break;
                    case 12: description = "تراکنش نامعتبر"; break;
                    case 13: description = "مبلغ نادرست"; break;
                    case 14: description = "شماره کارت شناخته شده نیست"; break;
                    case 15: description = "صادر کننده ناشناخته میباشد"; break;
                    case 17: description = "از انجام تراکنش صرفنظر شد"; break;
                    case 19: description = "ورود مجدد تراکنش"; break;
                    case 20: description = "کد پاسخ نامعتبر است"; break;
                    case 21: description = "هیچ عملی انجام نمیگیرد"; break;
                    case 22: description = "عملکرد نادرست سیستم"; break;
                    case 25: description = "رکورد پیدا نشد"; break;
                    case 30: description = "قالب پیام نامعتبر است"; break;
                    case 31: description = "پذیرنده کارت نامعتبر است"; break;
                    case 32: description = "Completed Partialy"; break;
                    case 33: description = "تاریخ انقضای کارت سپری شده است"; break;
                    case 34: description = "NOT approval"; break;
                    case 36: description = "کارت محدود شده است"; break;
                    case 38: description = "از حد مجاز گذشته است (PIN) ورود شماره شناسائی فردی"; break;
                    case 39: description = "از انجام تراکنش صرفنظر شد"; break;
                    case 40: description = "تراکنش نامشخص"; break;
                    case 41: description = "کارت مفقود شده یا مسدود موقت است"; break;
                    case 43: description = "کارت دزدیده یا مسدود دائم است"; break;
                    case 51: description = "کمبود وجه"; break;
                    case 54: description = "تاریخ استفاده از کارت به پایان رسیده است"; break;
                    case 55: description = "رمز نامعتبر است"; break;
                    case 56: description = "کارت نامعتبر"; break;
                    case 57: description = "تراکنش غیر مجاز"; break;
                    case 58: description = "تراکنش غیر مجاز"; break;
                    case 61: description = "مبلغ بیش از حد مجاز"; break;
                    case 62: description = "کارت محدود شده است"; break;
                    case 64: description = "از انجام تراکنش صرفنظر شد"; break;
                    case 65: description = "از انجام تراکنش صرفنظر شد"; break;
                    case 66: description = "شماره حساب فعال نیست"; break;
                    case 67: description = "شد Capture کارت"; break;
                    case 68: description = "جواب دریافتی با تاخیر آمده است"; break;
                    case 75: description = "از انجام تراکنش صرفنظر شد"; break;
                    case 76: description = "از انجام تراکنش صرفنظر شد"; break;
                    case 77: description = "از انجام تراکنش صرفنظر شد"; break;
                    case 78: description = "کارت فعال نیست"; break;
                    case 79: description = "حساب تعریف نشده است"; break;
                    case 80: description = "پردازش تراکنش دارای اشکال است"; break;
                    case 84: description = "عدم دریافت پاسخ"; break;
                    case 85: description = "نامعتبر است Originator شماره"; break;
                    case 90: description = "Cutoff درحال پردازش"; break;
                    case 91: description = "عدم دریافت پاسخ"; break;
                    case 92: description = "صادر کننده کارت نامعتبر است"; break;
                    case 93: description = "تراکنش کامل نشده است"; break;
                    case 94: description = "تراکنش تکراری است"; break;
                    case 96: description = "از انجام تراکنش صرفنظر شد"; break;
                    default: description = "مشکلی در پرداخت با دستگاه به وجود آمده است"; break;
                }
            }
            else
                switch (response.ErrorCode)
                {
                    case 1: description = "لطفا کاغذ دستگاه را چک کنید"; break;
                    case 2: description = "رمز افلاین اشتباه وارد شده است"; break;
                    case 3: description = "عملیات توسط کاربر لغو شده است"; break;
                    case 4: description = "کارت غیر مجاز میباشد"; break;
                    case 5: description = "مبلغ اشتباه وارد شده است"; break;
                    case 6: description = "خطای امنیت"; break;
                    case 7: description = "خطا در خرید"; break;
                    case 8: description = "سرویس غیر فعال میباشد"; break;
                    case 9: description = "تنظیمات دستگاه اشتباه است"; break;
                    case 10: description = "دسته گردش باز میباشد"; break;
                    case 11: description = "تراکنش آخر وجود ندارد"; break;
                    case 12: description = "موجودی کافی نیست"; break;
                    case 13: description = "خطای شبکه و ارتباط پوز با سوئیچ رخ داده است"; break;
                    case 14: description = "خطای ناشناخته در دستگاه اتفاق افتاده است"; break;
                    case 15: description = "بازه زمانی انجام تراکنش پایان یافته است"; break;
                    case 16: description = "پارامتر های ورودی اشتباه میباشد"; break;
                }

            return description;
        }
    }
}
