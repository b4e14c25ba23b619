using System;
namespace PosManager
{
    /// <summary>
    /// مدل استاندارد و مشترک پاسخ جهت سازگاری سرویس های مختلف بانکی به یکدیگر
    /// </summary>
    [System.Runtime.InteropServices.Guid("61A87FD3-9E9B-4210-A702-B48FEFBDC092")]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class Response
    {
        /// <summary>
        /// نوع دستگاه
        /// </summary>
        public PosType PosType { get; set; }

        /// <summary>
        /// موفق بودن یا عدم موفقیت تراکنش
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// کد خطای رخداده اگر موفق نباشد
        /// </summary>
        public int ErrorCode { get; set; }

        /// <summary>
        /// شرح و توضیح خطا
        /// </summary>
        public string ErrorDescription { get; set; }

        /// <summary>
        /// شماره کارت مصرف کننده
        /// </summary>
        public string CardNumber { get; set; }

        /// <summary>
        /// مبلغ تراکنش به ریال
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>
        /// زمان و تاریخ تراکنش
        /// </summary>
        public string DateTime { get; set; }

        /// <summary>
        /// شماره پایانه
        /// </summary>
        public string TerminalNumber { get; set; }

        /// <summary>
        /// شماره پیگیری
        /// </summary>
        public string TrackingNumber { get; set; }

        /// <summary>
        /// شماره رسید
        /// </summary>
        public string ReferenseNumber { get; set; }
    }
}
