using System;
using System.Collections;
using System.ComponentModel;
using System.Net;

namespace PosManager
{
    /// <summary>
    /// رخداد های مورد استفاده توسط ایونت های ارائه شده
    /// </summary>
    /// <param name="posType">تایپ دستگاهی که پرداخت را انجام داده است</param>
    /// <param name="response">نتیجه پرداخت</param>
    public delegate void ResponseEventDelegate(PosType posType, Response response);

    /// <summary>
    /// لیست دستگاه های موجود
    /// </summary>
    public enum PosType
    {
        BankParsian,
        BankShahr,
        IranKish,
        BankSaman,
        BankSepah,
        BankMellat,
        BankMelli,
        BankAyandeh
    }

    public class PosManager
    {
        /// <summary>
        /// Static, so busy flags are shared across every PosManager in the process, keyed by
        /// PosType.
        /// </summary>
        private static Hashtable busyState = new Hashtable();
        private BankParsian bankParsian;
        private BankShahr bankShahr;
        private IranKish iranKish;
        private BankSaman bankSaman;
        private BankSepah bankSepah;
        private BankMellat bankMellat;
        private BankMelli bankMelli;
        private BankAyandeh bankAyandeh;
        /// <summary>
        /// Set while a purchase runs and cleared when its response arrives; CancelPurchase and
        /// CancelAvailable use it to pick the device.
        /// </summary>
        private PosType? _posType;

        /// <summary>
        /// رخداد بازگشت نتیجه پرداخت
        /// </summary>
        public event ResponseEventDelegate ResponseEvent;

        /// <summary>
        /// A single worker, so only one purchase can run per PosManager; RunWorkerAsync while it is
        /// busy throws InvalidOperationException.
        /// </summary>
        private BackgroundWorker background;

        public PosManager()
        {
            background = new BackgroundWorker();
            background.DoWork += background_DoWork;
            background.RunWorkerCompleted += background_RunWorkerCompleted;
        }

        private void background_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        /// <summary>
        /// Argument is the object[] { posType, amount } built in PurchaseAsync.
        /// </summary>
        private void background_DoWork(object sender, DoWorkEventArgs e)
        {
            var args = (System.Array)e.Argument;
            var posType = (PosType)args.GetValue(0);
            // Convert.ToInt32 rounds the decimal to the nearest whole number, half to even, so
            // 1000.5 becomes 1000 and fractions of a rial are lost.
            int amount = Convert.ToInt32(args.GetValue(1));

            // The flag is set on the worker thread, so two quick PurchaseAsync calls can both see
            // it false before either sets it.
            busyState[posType] = true;
            // Bank_ResponseEvent clears the flag, so a device that answers later from its own
            // thread stays busy until it has answered.
            InternalPurchase(posType, amount);
        }

        /// <summary>
        /// تنظیمات پارامتر های بانک پارسیان
        /// </summary>
        /// <param name="comPortName">پورت ارتباطی با پایانه</param>
        /// <param name="responseTimeout">زمان در نظر گرفته شده برای بازگشت پاسخ دستگاه</param>
        public void SetupBankParsianPos(string comPortName, int responseTimeout)
        {
            // Parsian's timeout is given in seconds and converted to milliseconds, e.g. 60 becomes
            // 60000; the other setups pass timeouts through unchanged.
            responseTimeout *= 1000;
            bankParsian = new BankParsian(comPortName, responseTimeout);
            bankParsian.ResponseEvent += Bank_ResponseEvent;
            // A repeated setup replaces the device object but keeps the existing busy flag.
            if (!busyState.Contains(PosType.BankParsian))
                busyState.Add(PosType.BankParsian, false);
        }

        /// <summary>
        /// تنظیمات پارامتر های بانک شهر
        /// </summary>
        /// <param name="ip">آی پی دستگاه</param>
        /// <param name="responseTimeout">زمان در نظر گرفته شده برای بازگشت پاسخ دستگاه</param>
        public void SetupBankShahrPos(IPAddress ip, int responseTimeout)
        {
            bankShahr = new BankShahr(ip, responseTimeout);
            bankShahr.ResponseEvent += Bank_ResponseEvent;
            if (!busyState.Contains(PosType.BankShahr))
                busyState.Add(PosType.BankShahr, false);
        }

        /// <summary>
        /// تنظیمات پارامتر های بانک شهر
        /// </summary>
        /// <param name="portName">پورت ارتباطی با پایانه</param>
        /// <param name="baudRate">سرعت ارتباط پورت</param>
        /// <param name="responseTimeout">زمان در نظر گرفته شده برای بازگشت پاسخ دستگاه</param>
        public void SetupBankShahrPos(string portName, string baudRate, int responseTimeout)
        {
            bankShahr = new BankShahr(portName, baudRate, responseTimeout);
            bankShahr.ResponseEvent += Bank_ResponseEvent;
            if (!busyState.Contains(PosType.BankShahr))
                busyState.Add(PosType.BankShahr, false);
        }

        /// <summary>
        /// تنظیمات پارامتر های پایانه ایرانکیش
        /// </summary>
        /// <param name="serialNo">شماره سریال دستگاه مورد نظر جهت اطمینان از صحت ارتباط</param>
        /// <param name="acceptorId">شماره پذیرنده مربوط به دستگاه</param>
        /// <param name="terminalId">شماره پایانه دستگاه</param>
        /// <param name="comPort">پورت ارتباطی بین سیستم و دستگاه</param>
        /// <param name="responseTimeout">زمان در نظر گرفته شده برای بازگشت پاسخ دستگاه</param>
        public void SetupIranKishPos(string serialNo, string acceptorId
            , string terminalId, string comPort, int responseTimeout)
        {
            iranKish = new IranKish(serialNo, acceptorId, terminalId, comPort, responseTimeout);
            iranKish.ResponseEvent += Bank_ResponseEvent;
            if (!busyState.Contains(PosType.IranKish))
                busyState.Add(PosType.IranKish, false);
        }

        /// <summary>
        /// تنظیمات پارامتر های دستگاه بانک سامان
        /// </summary>
        /// <param name="ip">آی پی دستگاه</param>
        /// <param name="port">پورت ارتباطی دستگاه</param>
        /// <param name="timeout">زمان در نظر گرفته شده برای بازگشت پاسخ دستگاه</param>
        public void SetupBankSamanPos(IPAddress ip, int port, int timeout)
        {
            bankSaman = new BankSaman(ip, port, timeout);
            bankSaman.ResponseEvent += Bank_ResponseEvent;
            if (!busyState.Contains(PosType.BankSaman))
                busyState.Add(PosType.BankSaman, false);
        }

        /// <summary>
        /// تنظیمات پارامتر های بانک سامان
        /// </summary>
        /// <param name="portName"> نام پورت(مثلا 1) </param>
        /// <param name="timeout">زمان در نظر گرفته شده برای بازگشت پاسخ دستگاه</param>
        public void SetupBankSamanPos(string portName, int timeout)
        {
            bankSaman = new BankSaman(portName, timeout);
            bankSaman.ResponseEvent += Bank_ResponseEvent;
            if (!busyState.Contains(PosType.BankSaman))
                busyState.Add(PosType.BankSaman, false);
        }

        /// <summary>
        /// تنظیمات پارامتر های بانک سپه
        /// </summary>
        /// <param name="portName">پورت ارتباطی با پایانه</param>
        /// <param name="baudRate">سرعت ارتباط پورت</param>
        /// <param name="responseTimeout">زمان در نظر گرفته شده برای بازگشت پاسخ دستگاه</param>
        public void SetupBankSepahPos(string portName, string baudRate, int responseTimeout)
        {
            bankSepah = new BankSepah(portName, baudRate, responseTimeout);
            bankSepah.ResponseEvent += Bank_ResponseEvent;
            if (!busyState.Contains(PosType.BankSepah))
                busyState.Add(PosType.BankSepah, false);
        }

        /// <summary>
        /// تنظیمات پارامتر های بانک ملت
        /// </summary>
        /// <param name="portName"> نام پورت(مثلا 1) </param>
        /// <param name="baudRate">سرعت ارتباط پورت</param>
        /// <param name="responseTimeout">زمان در نظر گرفته شده برای بازگشت پاسخ دستگاه</param>
        public void SetupBankMellatPos(string portName, string baudRate, int responseTimeout)
        {
            bankMellat = new BankMellat(portName, baudRate, responseTimeout);
            bankMellat.ResponseEvent += Bank_ResponseEvent;
            if (!busyState.Contains(PosType.BankMellat))
                busyState.Add(PosType.BankMellat, false);
        }

        /// <summary>
        /// تنظیمات پارامتر های بانک ملت
        /// </summary>
        /// <param name="ip"> آی پی دستگاه </param>
        /// <param name="port">پورت ارتباطی</param>
        /// <param name="timeout">زمان در نظر گرفته شده برای بازگشت پاسخ دستگاه</param>
        public void SetupBankMellatPos(IPAddress ip, int port, int timeout)
        {
            bankMellat = new BankMellat(ip, port, timeout);
            bankMellat.ResponseEvent += Bank_ResponseEvent;
            if (!busyState.Contains(PosType.BankMellat))
                busyState.Add(PosType.BankMellat, false);
        }

        /// <summary>
        /// تنظیمات پارامتر های پایانه بانک ملی
        /// </summary>
        /// <param name="portName">پورت ارتباطی با پایانه</param>
        /// <param name="baudRate">سرعت ارتباط پورت</param>
        /// <param name="responseTimeout">زمان در نظر گرفته شده برای بازگشت پاسخ دستگاه</param>
        public void SetupBankMelliPos(string portName, string baudRate, int responseTimeout)
        {
            bankMelli = new BankMelli(portName, baudRate, responseTimeout);
            bankMelli.ResponseEvent += Bank_ResponseEvent;
            if (!busyState.Contains(PosType.BankMelli))
                busyState.Add(PosType.BankMelli, false);
        }

        /// <summary>
        /// تنظیمات پارامتر های بانک آینده
        /// </summary>
        /// <param name="portName"> نام پورت(مثلا 1) </param>
        /// <param name="baudRate">سرعت ارتباط پورت</param>
        /// <param name="responseTimeout">زمان در نظر گرفته شده برای بازگشت پاسخ دستگاه</param>
        public void SetupBankAyandehPos(string portName, string baudRate, int responseTimeout)
        {
            bankAyandeh = new BankAyandeh(portName, baudRate, responseTimeout);
            bankAyandeh.ResponseEvent += Bank_ResponseEvent;
            if (!busyState.Contains(PosType.BankAyandeh))
                busyState.Add(PosType.BankAyandeh, false);
        }
        
        /// <summary>
        /// تنظیمات پارامتر های بانک آینده
        /// </summary>
        /// <param name="ip"> آی پی دستگاه </param>
        /// <param name="port">پورت ارتباطی</param>
        /// <param name="timeout">زمان در نظر گرفته شده برای بازگشت پاسخ دستگاه</param>
        public void SetupBankAyandehPos(IPAddress ip, int port, int timeout)
        {
            bankAyandeh = new BankAyandeh(ip, port, timeout);
            bankAyandeh.ResponseEvent += Bank_ResponseEvent;
            if (!busyState.Contains(PosType.BankAyandeh))
                busyState.Add(PosType.BankAyandeh, false);
        }
        /// <summary>
        /// در صورت فعال بودن قابلیت لغو تراکنش 
        /// قبل از تائید و ارسال مبلغ نهایی به میتوان با این 
        /// دستور نسبت به لغو عملیات جاری اقدام نمود
        /// </summary>
        public bool CancelPurchase()
        {
            // Only BankMelli supports cancelling; every other device, or no running purchase,
            // returns false.
            if (_posType.HasValue)
            {
                switch (_posType.Value)
                {
                    case PosType.BankMelli: return bankMelli.CancelPurchase();
                }
            }
            return false;
        }

        /// <summary>
        /// آیا قابلیت لغو تراکنش رخ داده فعال است یا خیر
        /// در صورت فعال بودن قابلیت لغو تراکنش 
        /// قبل از تائید و ارسال مبلغ نهایی به میتوان با این 
        /// دستور نسبت به لغو عملیات جاری اقدام نمود
        /// </summary>
        public bool CancelAvailable
        {
            get
            {
                if (_posType.HasValue)
                {
                    switch (_posType.Value)
                    {
                        case PosType.BankMelli: return bankMelli.CancelAvailable;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// شروع پردازش تراکنش با استفاده از متد آسینکرون
        /// </summary>
        /// <param name="posType">نوع دستگاه مورد نظر جهت پردارخت</param>
        /// <param name="amount">مبلغ مورد نظر جهت پرداخت در این تراکنش</param>
        public bool PurchaseAsync(PosType posType, decimal amount)
        {
            // Throws NullReferenceException for a posType that was never set up, since busyState
            // holds no entry to unbox.
            if (!(bool)busyState[posType])
            {
                background.RunWorkerAsync(new object[] { posType, amount });
                return true;
            }
            return false;
        }
        

        /// <summary>
        /// Every device response, and every caught failure, passes through here before reaching the
        /// caller. It runs on the worker thread, or on the device library's own thread for devices
        /// that answer later, and frees the device once the caller has had the response.
        /// </summary>
        private void Bank_ResponseEvent(PosType posType, Response response)
        {
            _posType = null;
            response.PosType = posType;
            try
            {
                if (ResponseEvent != null)
                    ResponseEvent(posType, response);
            }
            finally
            {
                busyState[posType] = false;
            }
        }

        /// <summary>
        /// A device that this PosManager has not set up is reported as a failed response.
        /// </summary>
        private void InternalPurchase(PosType posType, decimal amount)
        {
            _posType = posType;
            Response posResponse = new Response();
            // -9999 marks a failure raised by this class rather than by a device.
            posResponse.ErrorCode = -9999;
            posResponse.PosType = posType;
            try
            {
                switch (posType)
                {
                    case PosType.BankParsian: if (bankParsian != null) { bankParsian.PurchaseAsync(amount); return; } break;
                    case PosType.BankShahr: if (bankShahr != null) { bankShahr.PurchaseAsync(amount); return; } break;
                    case PosType.IranKish: if (iranKish != null) { iranKish.PurchaseAsync(amount); return; } break;
                    case PosType.BankSaman: if (bankSaman != null) { bankSaman.PurchaseAsync(amount); return; } break;
                    case PosType.BankSepah: if (bankSepah != null) { bankSepah.PurchaseAsync(amount); return; } break;
                    case PosType.BankMellat: if (bankMellat != null) { bankMellat.PurchaseAsync(amount); return; } break;
                    case PosType.BankMelli: if (bankMelli != null) { bankMelli.PurchaseAsync(amount); return; } break;
                    case PosType.BankAyandeh: if (bankAyandeh != null) { bankAyandeh.PurchaseAsync(amount); return; } break;
                }
                throw new InvalidOperationException(posType + " is not set up on this PosManager");
            }
            catch (Exception ex)
            {
                posResponse.ErrorDescription = "پرداخت با کارت به دلیل مشکلات بوجود آمده انجام نشد" + Environment.NewLine + ex.Message;
                // Exceptions from a device, including ones thrown from the caller's own handler,
                // are reported as a failed response instead of ending the worker.
                Bank_ResponseEvent(posType, posResponse);
            }

        }
    }
}
