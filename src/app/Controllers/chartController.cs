/*
 * Serves organization report pages. Before any action runs, a filter reads the organ and the start
 * and end dates from the request, turns the dates into a whole-day range and checks the
 * School_Report permission; export actions skip the date step. The prepayment report reads that
 * range and organ to build HTML table rows for a shared chart view. The export action takes two
 * requests: a POST caches table markup under the session key, and a later request wraps the cached
 * markup as an .xls download.
 */
using System;
using Wlniao;
using System.Linq;
using Wlniao.i;
using Wlniao.Text;
using Models;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace App.Controllers
{
    /// <summary>
    /// 报表图表
    /// </summary>
    public partial class chartController : iController
    {
        /// <summary>
        /// Runs before every action in this controller. yjfbb uses the organ, start and end values
        /// set here, so a date or permission failure sets Result and the action never runs.
        /// </summary>
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // The action name is lowercased before the check, so "Export2Xls" also matches. Export
            // actions carry no dates, so they check the permission against "organs" instead of the
            // requested organ.
            if(filterContext.ActionDescriptor.RouteValues["action"].ToLower().StartsWith("export"))
            {
                base.OnActionExecuting(filterContext);
                if (!base.PermissionOrgan("organs", "School_Report", ""))
                {
                    filterContext.Result = base.NoPermission(false);
                }
                // This return stops export requests from reaching the date checks below.
                return;
            }
            // organ is stored before validation, so it is already set even when a date check
            // fails.
            organ = GetRequest("organ","");
            string start = GetRequest("start", "");
            string end = GetRequest("end", "");
            // A missing start date renders the inline error page and returns without calling
            // base.OnActionExecuting or checking permission.
            if(string.IsNullOrEmpty(start))
            {
                errorMsg = "报表开始时间未选择";
                filterContext.Result = new ContentResult()
                {
                    ContentType = "text/html;charset=utf-8",
                    Content = ("<html><head><title>{{errorTitle}}</title><meta charset=\"UTF-8\"/><meta name=\"viewport\" content=\"width=device-width,initial-scale=1,user-scalable=0\"/></head><body onselectstart=\"return false;\" style=\"text-align:center;background:#f9f9f9;\"><div><img src=\"{{errorIcon}}\" style=\"width:9rem;margin-top:9rem;\"></div><div style=\"color:#999999;font-family:微软雅黑;padding:1rem;\">{{errorMsg}}</div></body></html>").Replace("{{errorTitle}}", errorTitle).Replace("{{errorIcon}}", errorIcon).Replace("{{errorMsg}}",errorMsg)
                };
                return;
            }
            // Same handling as the start date, with its own message.
            if (string.IsNullOrEmpty(end))
            {
                errorMsg = "报表结束时间未选择";
                filterContext.Result = new ContentResult()
                {
                    ContentType = "text/html;charset=utf-8",
                    Content = ("<html><head><title>{{errorTitle}}</title><meta charset=\"UTF-8\"/><meta name=\"viewport\" content=\"width=device-width,initial-scale=1,user-scalable=0\"/></head><body onselectstart=\"return false;\" style=\"text-align:center;background:#f9f9f9;\"><div><img src=\"{{errorIcon}}\" style=\"width:9rem;margin-top:9rem;\"></div><div style=\"color:#999999;font-family:微软雅黑;padding:1rem;\">{{errorMsg}}</div></body></html>").Replace("{{errorTitle}}", errorTitle).Replace("{{errorIcon}}", errorIcon).Replace("{{errorMsg}}", errorMsg)
                };
                return;
            }
            // The time suffixes widen the range to whole days: start is that day's midnight and
            // end is 23:59:59 of the end day, so a single date selects a full day.
            this.start = DateTools.Convert(start + " 00:00:00");
            this.end = DateTools.Convert(end + " 23:59:59");
            // The base hook runs only after the range is set. The permission check then uses the
            // requested organ, which may be empty.
            base.OnActionExecuting(filterContext);
            if (!base.PermissionOrgan(organ, "School_Report", ""))
            {
                filterContext.Result = base.NoPermission(false);
                return;
            }
        }

        /// <summary>
        /// Passes the configured student-number label to the page, with 学号 as the fallback.
        /// </summary>
        public IActionResult index()
        {
            ViewBag.Label_studentid = icommon.GetLabel("studentid", "学号");
            return View();
        }

        #region export2xls
        /// <summary>
        /// Step one is a POST carrying "table". Step two is a later request from the same session
        /// that downloads what was cached.
        /// </summary>
        public IActionResult export2xls()
        {
            if (Request.Method == "POST" && Request.Form.ContainsKey("table"))
            {
                // Caching under _sid overwrites any earlier table for the same session. The reply
                // gives the stored length so the client can confirm the upload before asking for
                // the file.
                exportCache[_sid] = (string)Request.Form["table"];
                return Json(new { success = true, data = exportCache[_sid].Length });
            }
            else if (exportCache.TryGetValue(_sid, out var table) && !string.IsNullOrEmpty(table))
            {
                // Reached only when this session has a non-empty cached table. Without a name, the
                // file is named after the current time.
                string name = GetRequest("name", "");
                if (string.IsNullOrEmpty(name))
                {
                    name = DateTools.Format("yyyy年MM月dd日 HH点mm分");
                }
                // The markup is wrapped in a minimal HTML page with borders and fonts set in CSS,
                // then sent with an Excel content type and an .xls filename.
                string strHtml = "<html>\n<head><meta charset=\"utf-8\" /><style type=\"text/css\">\n";
                strHtml += "*{margin:0;padding:0;}";
                strHtml += "table{margin:0 auto;border-collapse:collapse;border:none;}";
                strHtml += "td{border-collapse:collapse;font-family:宋体;font-size:10pt;padding:2pt;text-align:center;border:" + borderStyle + "}";
                strHtml += "</style></head>\n<body>\n";
                // Only these three exact spellings of the line break are removed. Others, such as
                // uppercase <BR>, remain.
                strHtml += table.Replace("<br>", "").Replace("<br >", "").Replace("<br/>", "");
                strHtml += "\n</body>\n</html>";
                // strLength is the character count of the string, not the UTF-8 byte count.
                Response.Headers.Add("strLength", strHtml.Length.ToString());
                // The name is URL-encoded so Chinese names can travel in the header value.
                Response.Headers.Add("Content-Disposition", "attachment;filename=" + StringUtil.UrlEncode(name) + ".xls");
                return Content(strHtml, "application/ms-excel", Encoding.UTF8);
            }
            // A GET before any POST, or a POST without "table", ends here.
            return Json(new { success = false });
        }
        #endregion

        #region yjfbb
        /// <summary>
        /// 预缴费报表
        /// </summary>
        /// <returns></returns>
        public IActionResult yjfbb()
        {
            // cells is the column count, used in every colspan. index numbers the rows and, once
            // the loop ends, tells whether any row was written.
            int cells = 8, index = 0;
            string _html = "", date;
            string title = System.Net.WebUtility.HtmlEncode(Wlniao.i.Organ.GetFullName(icommon, organ) + "预缴费报表");
            _html += "<tr><td colspan=\"" + cells + "\" style=\"font-weight:bolder;font-size:18pt;line-height:30pt;border:" + borderStyle + "\">" + title + "</td></tr>";
            // Chooses the period label. If start and end fall on the same day, the report shows
            // that one day.
            date = "日期：" + start.ToString("yyyy-MM-dd");
            if (start.ToString("yyyy-MM-dd") != end.ToString("yyyy-MM-dd"))
            {
                // Month test: a start on the 1st plus one month minus one day gives the month's
                // last day. If end equals it, the label is the month alone.
                DateTime tmp = start.AddMonths(1);
                tmp = tmp.AddDays(-1);
                if (tmp.ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                {
                    date = "时间：" + start.ToString("yyyy-MM") + "月";
                }
                else
                {
                    // Year test: start plus one year minus one day. A start on the first day of a
                    // year with an end on its last day shows just the year.
                    tmp = start.AddYears(1);
                    tmp = tmp.AddDays(-1);
                    if (tmp.ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                    {
                        date = "时间：" + start.ToString("yyyy") + "年";
                    }
                    else
                    {
                        // Any other pair of dates prints an explicit "from 至 to" range.
                        date = "时间：" + start.ToString("yyyy-MM-dd") + " 至 " + end.ToString("yyyy-MM-dd");
                    }
                }
            }
            _html += "<tr><td colspan=\"" + cells + "\" style=\"text-align:left;border:" + borderStyle + "\">&nbsp;" + date + "</td></tr>";
            string thead = "<tr style=\"\">";
            thead += "<td style=\"font-weight:bolder;width:30pt;border:" + borderStyle + "\">序号</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">学员姓名</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("studentid", "学号") + "</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">时间</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">缴费</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">抵扣</td>";
            thead += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">余额</td>";
            thead += "<td style=\"font-weight:bolder;width:78pt;border:" + borderStyle + "\">备注</td>";
            thead += "</tr>";
            _html += thead;

            // Fees must match the current wkey and have type 0, 1 or 2. The organ filter is added
            // only when an organ was given.
            System.Linq.Expressions.Expression<Func<RetainerFee, bool>> where = c => c.wkey == this._wkey && c.type >= 0 && c.type < 3;
            if (!string.IsNullOrEmpty(organ))
            {
                where = where.And(a => a.organ == organ);
            }
            // This is an inner join, so a fee without a matching Pay row is dropped. The range
            // filter uses the payment's paytime, not the fee record. ToList loads everything once,
            // so the loop and the totals read the same list.
            var fees = db.RetainerFee.Where(where).Join(db.Pay, a => a.payid, c => c.id, (ta, ca) => new
            {
                student = ta.student,
                amount = ta.amount,
                balance = ta.balance,
                type = ta.type,
                remarks = ta.remarks,
                ispay = ta.ispay,
                payid = ta.payid,
                paytime = ca.paytime,
                payway = ca.payway,
                payamount = ca.payamount
            }).Where(a => a.paytime >= DateTools.GetUnix(this.start) && a.paytime <= DateTools.GetUnix(this.end)).ToList();

            // Rows are ordered by payid. Each row runs its own Student query, so a report with N
            // fees makes N extra lookups.
            foreach (var item in fees.OrderBy(a => a.payid))
            {
                var student = db.Student.Where(a => a.wkey == this._wkey && a.id == item.student).FirstOrDefault();
                string tr = "<tr>";
                tr += "<td style=\"border:" + borderStyle + "\">" + (++index) + "</td>";
                tr += "<td style=\"border:" + borderStyle + "\">" + System.Net.WebUtility.HtmlEncode(student?.name) + "</td>";
                tr += "<td style=\"border:" + borderStyle + "\">" + System.Net.WebUtility.HtmlEncode(student?.studentid) + "</td>";
                tr += "<td style=\"text-align:center;border:" + borderStyle + "\">" + DateTools.FormatUnix(item.paytime, "yyyy-MM-dd") + "</td>";
                // The sign of amount decides the column: positive goes under 缴费, negative under
                // 抵扣, and zero appears in neither. Balance is shown only when it is positive.
                tr += "<td style=\"text-align:right;border:" + borderStyle + "\">" + (item.amount > 0 ? item.amount.ToString("F2") : "") + "</td>";
                tr += "<td style=\"text-align:right;border:" + borderStyle + "\">" + (item.amount < 0 ? item.amount.ToString("F2") : "") + "</td>";
                tr += "<td style=\"text-align:right;border:" + borderStyle + "\">" + (item.balance > 0 ? item.balance.ToString("F2") : "") + "</td>";
                tr += "<td style=\"border:" + borderStyle + "\">" + System.Net.WebUtility.HtmlEncode(item.remarks) + "</td>";
                tr += "</tr>";
                // Cells that format to 0.00 are blanked. For example, an amount of 0.004 passes
                // the > 0 test but prints 0.00, so it ends up empty.
                _html += tr.Replace(">0.00</td>", "></td>");
            }
            // The totals row appears only when at least one fee row was written.
            if(index > 0)
            {
                string tr = "<tr>";
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">合计</td>";
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                // The three totals are the positive amounts, the negative amounts, and the net of
                // all amounts shown under 余额. For example, 100 and -30 give 100.00, -30.00 and
                // 70.00.
                tr += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + fees.Where(a => a.amount > 0).Sum(a => a.amount).ToString("F2") + "</td>";
                tr += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + fees.Where(a => a.amount < 0).Sum(a => a.amount).ToString("F2") + "</td>";
                tr += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + fees.Sum(a => a.amount).ToString("F2") + "</td>";
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tr += "</tr>";
                // A total that comes to 0.00 is blanked the same way as the data cells.
                _html += tr.Replace(">0.00</td>", "></td>");
            }
            // The borderless footer holds the 制表, 审核 and 财务 sign-off labels. It is added even when
            // there are no rows.
            string bottom = "<tr>";
            bottom += "<td style=\"border:0\"></td>";
            bottom += "<td style=\"border:0;text-align:left;\">制表：</td>";
            bottom += "<td style=\"border:0\"></td>";
            bottom += "<td style=\"border:0\"></td>";
            bottom += "<td style=\"border:0;text-align:left;\">审核：</td>";
            bottom += "<td style=\"border:0\"></td>";
            bottom += "<td style=\"border:0;text-align:left;\">财务：</td>";
            bottom += "<td style=\"border:0\"></td>";
            bottom += "</tr>";
            _html += bottom;
            // Only the table rows are passed on. The shared _chart view renders them.
            ViewBag.Table = _html;
            return View("~/Views/_chart.cshtml");
        }
        #endregion
    }
}
