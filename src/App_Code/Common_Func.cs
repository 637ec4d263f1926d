using System;

namespace PersonalLibrary
{
    /// <summary>
    /// 一般共用函數
    /// </summary>
    public class Common_Func
    {
        /// <summary>
        /// 日期轉為 yyyyMMdd 的整數，與 ClockDate 欄位相同，例如 2026-12-13 為 20261213
        /// </summary>
        public int Date_2_Int(DateTime Date)
        {
            return Date.Year * 10000 + Date.Month * 100 + Date.Day;
        }
    }
}
