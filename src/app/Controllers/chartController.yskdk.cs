/*
 * Builds the advance-payment deduction report as an HTML table string, stores it in ViewBag.Table
 * and renders the shared chart view. The action reads the class's start, end, organ and _wkey
 * values. It writes a title row, a date-range row and a ten-column header. It then loads
 * FeeOrderMonthly rows joined to their FeeOrder, filtered by _wkey, by month range and optionally
 * by organ. Each data row looks up its student, fee scale and payment and shows a running balance
 * per fee-order detail, and a totals row and an unbordered signature row close the table.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using Models;
using Microsoft.AspNetCore.Mvc;

namespace App.Controllers
{
    public partial class chartController : Wlniao.i.iController
    {
        /// <summary>
        /// 预收款抵缴报表
        /// </summary>
        /// <returns></returns>
        public IActionResult yskdk()
        {
            // Colspan for the title and date rows. The header, data, totals and signature rows
            // each emit exactly ten cells, so adding or removing a column means changing this
            // value and every row builder together.
            int col = 10;
            string Table = "";
            string title = Wlniao.i.Organ.GetFullName(icommon, organ) + "预收款抵扣报表";
            Table += "<tr><td colspan=\"" + col + "\" style=\"font-weight:bolder;font-size:18pt;line-height:30pt;border:" + borderStyle + "\">" + WebUtility.HtmlEncode(title) + "</td></tr>";

            // A single day keeps the 日期 form. If end falls one day before the same date next
            // month, the label shows the start's month: a start on the 1st and an end on the
            // month's last day gives that month, and so does a start on the 15th with an end on
            // the 14th of the next month. A span of one year less a day shows the start's year,
            // and any other span prints both dates. The comparisons use yyyy-MM-dd strings, so
            // times of day never affect the choice.
            string date = "日期：" + start.ToString("yyyy-MM-dd");
            if (start.ToString("yyyy-MM-dd") != end.ToString("yyyy-MM-dd"))
            {
                if (start.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                {
                    date = "时间：" + start.ToString("yyyy-MM") + "月";
                }
                else if (start.AddYears(1).AddDays(-1).ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                {
                    date = "时间：" + start.ToString("yyyy") + "年";
                }
                else
                {
                    date = "时间：" + start.ToString("yyyy-MM-dd") + " 至 " + end.ToString("yyyy-MM-dd");
                }
            }
            Table += "<tr><td colspan=\"" + col + "\" style=\"text-align:left;border:" + borderStyle + "\">&nbsp;" + date + "</td></tr>";

            string head = "<tr style=\"\">";
            head += "<td style=\"font-weight:bolder;width:28pt;border:" + borderStyle + "\">序号</td>";
            head += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("studentid", "学号") + "</td>";
            head += "<td style=\"font-weight:bolder;width:63pt;border:" + borderStyle + "\">缴款人姓名</td>";
            head += "<td style=\"font-weight:bolder;width:128pt;border:" + borderStyle + "\">收据单号</td>";
            head += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("feenumber", "缴费代码") + "</td>";
            head += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">费用名称</td>";
            head += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">抵扣时间</td>";
            head += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">抵扣金额</td>";
            head += "<td style=\"font-weight:bolder;width:50pt;border:" + borderStyle + "\">余额</td>";
            head += "<td style=\"font-weight:bolder;width:78pt;border:" + borderStyle + "\">备注</td>";
            head += "</tr>";
            Table += head;

            // Ids of fee scales whose feenumber begins with TEST are gathered first so that their
            // monthly rows can be left out of the query through a Contains test.
            string[] testIds = db.FeeScale.Where(w => w.wkey == _wkey && w.feenumber.StartsWith("TEST")).Select(s => s.id).ToArray();
            // The inner join takes organ, student and payid from the order, because the monthly
            // row has none of them. A monthly row with no matching order is dropped.
            var details = (
                from r in db.FeeOrderMonthly
                join l in db.FeeOrder on r.orderid equals l.id
                select new { r.wkey, r.detailid, r.feescale, r.year, r.month, r.amount, r.count, r.create, r.orderid, l.organ, l.student, l.payid })
                .Where(w => w.wkey == _wkey && !testIds.Contains(w.feescale));
            // The range filters compare year and month only, so both ends take in their whole
            // month whatever the day of start or end. A start in mid-March still includes every
            // March row.
            details = details.Where(w => w.year > start.Year || w.year == start.Year && w.month >= start.Month);
            details = details.Where(w => w.year < end.Year || w.year == end.Year && w.month <= end.Month);
            if (!string.IsNullOrEmpty(organ))
            {
                details = details.Where(a => a.organ == organ);
            }
            int idx = 0;
            // The order year, month, then create is required. The balance for each detail is
            // seeded at the first row seen for it and only decremented after that, so the rows
            // must arrive in time order.
            var list = details.OrderBy(o => o.year).ThenBy(o => o.month).ThenBy(o => o.create).ToList();
            var feescales = db.FeeScale.Where(a => a.wkey == _wkey)
                .ToList();
            // Payments for all listed orders are loaded in one query. Each row then matches
            // FeeOrder.payid to Pay.id in memory instead of querying per row.
            string[] payids = list
                .Select(a => a.payid)
                .ToArray();
            var pays = db.Pay
                .Where(a => payids.Contains(a.id))
                .ToList();
            Dictionary<string, double> balances = new Dictionary<string, double>();
            foreach (var item in list)
            {
                if (balances.ContainsKey(item.detailid))
                {
                    // On a later row for the same detail, this month's deduction is subtracted
                    // from the balance carried forward.
                    balances[item.detailid] = balances[item.detailid] - item.amount;
                }
                else
                {
                    // For the first row of a detail, the balance is the detail's amount minus
                    // discount, less every monthly amount for that detail up to and including this
                    // row's month. All monthly rows count here, not only those in the report
                    // range. Example: a detail of 1200 with a 200 discount and 100 charged each
                    // month from January to March, reported from February, seeds 1000 − (100 +
                    // 100) = 800, and the March row then leaves 700.
                    double detailAmount = db.FeeOrderDetail.Where(a => a.wkey == _wkey && a.id == item.detailid)
                        .Sum(a => a.amount - a.discount);
                    double usedMonthAmount = db.FeeOrderMonthly
                        .Where(a => a.wkey == _wkey && a.detailid == item.detailid && (a.year < item.year || (a.year == item.year && a.month <= item.month)))
                        .Sum(a => a.amount);
                    balances.Add(item.detailid, detailAmount - usedMonthAmount);
                }
                // The student is queried once per row. If the student is missing, the number and
                // name cells come out empty through the null-conditional access.
                var stu = db.Student.Where(a => a.wkey == _wkey && a.id == item.student)
                    .FirstOrDefault();
                var feescale = feescales.Where(s => s.id == item.feescale)
                    .FirstOrDefault();
                // When no fee scale matches, a placeholder named 其他 with an empty fee number is
                // shown, so the cells below never dereference null.
                if (feescale == null)
                {
                    feescale = new FeeScale()
                    {
                        name = "其他",
                        feenumber = "",
                        price = 0
                    };
                }
                string row = "<tr>";
                row += "<td style=\"border:" + borderStyle + "\">" + (++idx) + "</td>";
                row += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(stu?.studentid) + "</td>";
                row += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(stu?.name) + "</td>";
                row += "<td style=\"border:" + borderStyle + "\">&nbsp;" + WebUtility.HtmlEncode(pays.Where(a => a.id == item.payid).Select(a => a.payid).FirstOrDefault()) + "&nbsp;</td>";
                row += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(feescale.feenumber) + "</td>";
                row += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(feescale.name) + "</td>";
                row += "<td style=\"border:" + borderStyle + "\">" + item.year + "年" + item.month.ToString().PadLeft(2, '0') + "月</td>";
                // A zero or negative amount leaves this cell blank, but it is still counted in the
                // totals row.
                row += "<td style=\"text-align:right;border:" + borderStyle + "\">" + (item.amount > 0 ? item.amount.ToString("F2") : "") + "</td>";
                row += "<td style=\"text-align:right;border:" + borderStyle + "\">" + balances[item.detailid].ToString("F2") + "</td>";
                row += "<td style=\"border:" + borderStyle + "\"></td>";
                row += "</tr>";
                Table += row;
            }
            // The totals row is written only when at least one data row was written. The amount
            // total sums every listed row. The balance total adds the final balance of each
            // distinct detail, because the dictionary keeps one value per detail id.
            if (idx > 0)
            {
                string row = "<tr>";
                row += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                row += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                row += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">合计</td>";
                row += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                row += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                row += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                row += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                row += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Sum(a => a.amount).ToString("F2") + "</td>";
                row += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + balances.Sum(a => a.Value).ToString("F2") + "</td>";
                row += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                row += "</tr>";
                Table += row;
            }

            // The signature row fills the same ten columns: one cell spanning two columns plus
            // eight single cells, all without borders.
            string sign = "<tr>";
            sign += "<td colspan=\"2\" style=\"border:0;text-align:left;\">制表：</td>";
            sign += "<td style=\"border:0\"></td>";
            sign += "<td style=\"border:0;text-align:left;\">审核：</td>";
            sign += "<td style=\"border:0\"></td>";
            sign += "<td style=\"border:0\"></td>";
            sign += "<td style=\"border:0\"></td>";
            sign += "<td style=\"border:0;text-align:left;\">财务：</td>";
            sign += "<td style=\"border:0\"></td>";
            sign += "<td style=\"border:0\"></td>";
            sign += "</tr>";
            Table += sign;

            ViewBag.Table = Table;
            return View("~/Views/_chart.cshtml");
        }
    }
}
