/*
 * Computes the start and end dates of common reporting periods relative to today and passes them
 * to the fee statistics view as yyyy-MM-dd strings.
 */
using System;
using System.Text;

namespace App.Controllers
{
    /// <summary>
    /// 收费模块
    /// </summary>
    public partial class appController : Wlniao.i.iController
    {
        /// <summary>
        /// 费用统计
        /// </summary>
        /// <returns></returns>
        public Microsoft.AspNetCore.Mvc.IActionResult feechart()
        {
            DateTime now = Wlniao.DateTools.GetNow();
            // m counts months from January to the current quarter's first month; quarter-ending
            // months drop back three, e.g. May gives 3 and June gives 6-3=3, both April.
            int m = (now.Month / 3 * 3);
            if (now.Month % 3 == 0) m = m - 3;
            ViewBag.Today = now.ToString("yyyy-MM-dd");
            ViewBag.Yeserday = now.AddDays(-1).ToString("yyyy-MM-dd");
            ViewBag.MonthStart = now.ToString("yyyy-MM-01");
            // Month end is the next month's first day minus one, so month lengths and leap years
            // need no special handling.
            ViewBag.MonthEnd = Wlniao.DateTools.Convert(now.AddMonths(1).ToString("yyyy-MM-01")).AddDays(-1).ToString("yyyy-MM-dd");
            ViewBag.QuarterStart = (new DateTime(now.Year, 1, 1).AddMonths(m)).ToString("yyyy-MM-01");
            ViewBag.QuarterEnd = (new DateTime(now.Year, 1, 1)).AddMonths(m + 3).AddDays(-1).ToString("yyyy-MM-dd");
            ViewBag.YearStart = now.ToString("yyyy-01-01");
            ViewBag.YearEnd = now.ToString("yyyy-12-31");
            ViewBag.PrevYearStart = now.AddYears(-1).ToString("yyyy-01-01");
            ViewBag.PrevYearEnd = now.AddYears(-1).ToString("yyyy-12-31");
            ViewBag.PrevMonthStart = now.AddMonths(-1).ToString("yyyy-MM-01");
            ViewBag.PrevMonthEnd = Wlniao.DateTools.Convert(now.ToString("yyyy-MM-01")).AddDays(-1).ToString("yyyy-MM-dd");
            // In the first quarter m is 0, so m - 3 reaches October of the previous year, ending
            // December 31.
            ViewBag.PrevQuarterStart = (new DateTime(now.Year, 1, 1).AddMonths(m - 3)).ToString("yyyy-MM-01");
            ViewBag.PrevQuarterEnd = (new DateTime(now.Year, 1, 1)).AddMonths(m).AddDays(-1).ToString("yyyy-MM-dd");
            return View("~/Views/" + route.controller + "/" + route.action + ".cshtml");
        }
    }
}
