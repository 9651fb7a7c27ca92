/*
 * Builds an HTML table of refunds for the period between start and end and hands it to the shared
 * chart view. It selects this tenant's refunds in state 3 whose create time lies in that Unix
 * range, drops those tied to fee scales whose number starts with "TEST", and optionally limits
 * them to the current organ. Rows are ordered by create time and each is resolved to its fee scale
 * and student. A totals row follows only when rows exist, then a signature footer; the period,
 * organ, tenant key, database and styles come from shared controller state.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Wlniao;
using Wlniao.i;
using Wlniao.XCore;
namespace App.Controllers
{
    /// <summary>
    /// 定制代码Controller
    /// </summary>
    public partial class chartController : iController
    {
        /// <summary>
        /// 退费明细表
        /// </summary>
        /// <returns></returns>
        public IActionResult tfmxb()
        {
            // Colspan for the title and date rows; it must equal the nine cells written in the
            // header, data, totals and footer rows.
            int maxColumn = 9;
            string tbody = "";
            string title = icommon.GetFullName(organ) + "退费明细表";
            #region 表格头部              
            tbody += "<tr><td colspan=\"" + maxColumn + "\" style=\"font-weight:bolder;font-size:18pt;line-height:30pt;border:" + borderStyle + "\">" + WebUtility.HtmlEncode(title) + "</td></tr>";
            // Period label: a single day prints one date, start plus one month minus one day
            // prints the month, start plus one year minus one day prints the year, anything else
            // prints a range.
            string dateSpan = "日期：" + start.ToString("yyyy-MM-dd");
            if (start.ToString("yyyy-MM-dd") != end.ToString("yyyy-MM-dd"))
            {
                var monthEnd = start.AddMonths(1).AddDays(-1);
                if (monthEnd.ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                {
                    dateSpan = "时间：" + start.ToString("yyyy-MM") + "月";
                }
                else
                {
                    var yearEnd = start.AddYears(1).AddDays(-1);
                    if (yearEnd.ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                    {
                        dateSpan = "时间：" + start.ToString("yyyy") + "年";
                    }
                    else
                    {
                        dateSpan = "时间：" + start.ToString("yyyy-MM-dd") + " 至 " + end.ToString("yyyy-MM-dd");
                    }
                }
            }
            tbody += "<tr><td colspan=\"" + maxColumn + "\" style=\"text-align:left;border:" + borderStyle + "\">&nbsp;" + dateSpan + "</td></tr>";
            string thead = "<tr style=\"\">";
            thead += "<td style=\"font-weight:bolder;width:30pt;border:" + borderStyle + "\">序号</td>";
            thead += "<td style=\"font-weight:bolder;width:52pt;border:" + borderStyle + "\">" + icommon.GetLabel("feenumber", "缴费代码") + "</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">费用名称</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">退款人姓名</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("studentid", "学号") + "</td>";
            thead += "<td style=\"font-weight:bolder;width:38pt;border:" + borderStyle + "\">数量</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">金额（元）</td>";
            thead += "<td style=\"font-weight:bolder;width:60pt;border:" + borderStyle + "\">退费日期</td>";
            thead += "<td style=\"font-weight:bolder;width:168pt;border:" + borderStyle + "\">退费原因</td>";
            thead += "</tr>";
            tbody += thead;
            #endregion
            // Ids of fee scales whose number starts with "TEST", used to drop their refunds from
            // the report.
            var testIds = db.FeeScale.Where(w => w.wkey == _wkey && w.feenumber.StartsWith("TEST")).Select(s => s.id).ToArray();
            Expression<Func<Models.Refund, bool>> where = c => c.wkey == _wkey && c.state == 3
                                                             && c.create >= Wlniao.DateTools.GetUnix(start) && c.create <= Wlniao.DateTools.GetUnix(end)
                                                             && !testIds.Contains(c.feescale);    //排除测试数据
            // Without an organ the report covers every organ of the tenant.
            if (!string.IsNullOrEmpty(organ))
            {
                where = where.And(a => a.organ == organ);
            }
            #region 表格数据
            int index = 0;
            // Loaded once so each refund finds its fee scale in memory.
            var feeScales = db.FeeScale.Where(a => a.wkey == _wkey).ToList();
            var list = db.Refund.Where(where).ToList();
            // Rows are numbered in create-time order; index stays 0 when nothing matches, which
            // suppresses the totals row.
            foreach (var obj in list.OrderBy(a => a.create))
            {
                var feeScale = feeScales.Where(a => a.id == obj.feescale).FirstOrDefault();
                if (feeScale == null)
                {
                    // Placeholder for a refund whose fee scale is not found: named 其他 with an
                    // empty fee number.
                    feeScale = new Models.FeeScale { name = "其他", feenumber = "", price = 0 };
                }
                // One student query per refund; a missing student gives empty name and id cells,
                // since HtmlEncode returns null for null and null concatenates as empty.
                var student = db.Student.Where(a => a.wkey == _wkey && a.id == obj.student).FirstOrDefault();
                string tr = "<tr>";
                tr += "<td style=\"border:" + borderStyle + "\">" + (++index) + "</td>";
                tr += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(feeScale.feenumber) + "</td>";
                tr += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(feeScale.name) + "</td>";
                tr += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(student?.name) + "</td>";
                tr += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(student?.studentid) + "</td>";
                // A count that formats as 0.00 prints as an empty cell; other counts keep two
                // decimals, e.g. 1 prints 1.00.
                tr += "<td style=\"border:" + borderStyle + "\">" + (obj.count.ToString("F2") == "0.00" ? "" : obj.count.ToString("F2")) + "</td>";
                // Amount prints as stored with two decimals, without the negation used when
                // refunds join the collection report.
                tr += "<td style=\"text-align:right;border:" + borderStyle + "\">" + obj.amount.ToString("F2") + "</td>";
                tr += "<td style=\"border:" + borderStyle + "\">" + Wlniao.DateTools.FormatUnix(obj.create, "yyyy-MM-dd") + "</td>";
                tr += "<td style=\"text-align:left;border:" + borderStyle + "\">" + WebUtility.HtmlEncode(obj.reasons) + "</td>";
                tr += "</tr>";
                // Blanks any cell whose whole content is 0.00, such as a zero amount.
                tbody += tr.Replace(">0.00</td>", "></td>");
            }
            #endregion
            if (index > 0)
            {
                #region 合计
                // Totals cover every listed refund, e.g. counts 1 and 2 sum to 3.00, which prints
                // as 3 once ".00" is stripped.
                double sumCount = list.Sum(a => a.count), sumAmount = list.Sum(a => a.amount);
                string tr = "<tr>";
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">合计</td>";
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">" + sumCount.ToString("F2").Replace(".00", "") + "</td>";
                tr += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + sumAmount.ToString("F2") + "</td>";
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tr += "</tr>";
                tbody += tr.Replace(">0.00</td>", "></td>");
                #endregion
            }
            #region 尾部
            // Borderless footer of nine cells, matching maxColumn, with preparer, reviewer and
            // finance signature labels.
            string sign = "<tr>";
            sign += "<td style=\"border:0\"></td>";
            sign += "<td style=\"border:0;text-align:left;\">制表：</td>";
            sign += "<td style=\"border:0\"></td>";
            sign += "<td style=\"border:0\"></td>";
            sign += "<td style=\"border:0;text-align:left;\">审核：</td>";
            sign += "<td style=\"border:0\"></td>";
            sign += "<td style=\"border:0\"></td>";
            sign += "<td style=\"border:0;text-align:left;\">财务：</td>";
            sign += "<td style=\"border:0\"></td>";
            sign += "</tr>";
            tbody += sign;
            // The finished rows reach the shared chart view through ViewBag.Table.
            ViewBag.Table = tbody;
            return View("~/Views/_chart.cshtml");
            #endregion
        }
    }
}
