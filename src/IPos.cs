namespace PosManager
{
    /// <summary>
    /// اینترفیس استاندارد مورد قبال کلیه پز ها جهت اطمینان از یکپارچگی
    /// </summary>
    public interface IPos
    {
        /// <summary>
        /// رخداد گرفتن پاسخ بعد از انجام عملیات  پرداخت
        /// </summary>
        event ResponseEventDelegate ResponseEvent;
        
        /// <summary>
        /// آیا امکان لغو تراکنش جاری وجود دارد یا خیر
        /// </summary>
        bool CancelAvailable { get; }
        
        /// <summary>
        /// شروع پردارخت به دستگاه بصورت آسینکرون
        /// </summary>
        /// <param name="amount">مبلغ مورد نظر برای پرداخت</param>
        void PurchaseAsync(decimal amount);
        
        /// <summary>
        /// درصورت فعال بودن
        /// CancelAvailable
        /// امکان کنسل کردن تراکنش قبل از تائید و ارسال مبلغ وجود دارد
        /// </summary>
        bool CancelPurchase();
    }
}
