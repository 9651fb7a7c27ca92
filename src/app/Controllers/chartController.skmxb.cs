/*
 * Produces an HTML table of paid fee-order lines within the controller's start–end range. The rows
 * are scoped to the workspace key and, optionally, one organ, and the table goes to a shared chart
 * view through ViewBag.Table. The action first builds the title row, the date-range row and a
 * 13-column header. It then queries order details joined to their orders and payments, skipping
 * fee scales whose number starts with TEST and orders not marked paid. Data rows follow
 * payment-time order, then a totals row only when rows exist, then a borderless sign-off row.
 */
using Microsoft.AspNetCore.Mvc;
using Wlniao;
using Wlniao.i;
using System.Linq;
using System.Linq.Expressions;
using System;
using System.Net;
using Models;

namespace App.Controllers
{
    public partial class chartController : iController
    {
        public IActionResult skmxb()
        {
            // Column count of the table. The title and date rows span it with colspan, and the
            // header, data, totals and sign-off rows each emit exactly this many cells, so adding
            // a column means changing all of them together.
            var imax = 13;
            var table = "";

            // The organ's full name is HTML-encoded because the table is assembled as HTML text
            // and the name goes straight into it.
            var title = WebUtility.HtmlEncode(Wlniao.i.Organ.GetFullName(icommon, organ)) + "收款明细表";
            table += "<tr><td colspan=\"" + imax + "\" style=\"font-weight:bolder;font-size:18pt;line-height:30pt;border:" + borderStyle + "\">" + title + "</td></tr>";
            // Default label for a single day; it is replaced below when start and end fall on
            // different days.
            string daterange = "日期：" + start.ToString("yyyy-MM-dd");
            if(start.ToString("yyyy-MM-dd") != end.ToString("yyyy-MM-dd"))
            {
                // A range ending exactly one month after start minus one day is labelled as a
                // month. For example, a start on the 1st and an end on that month's last day gives
                // the yyyy-MM form. Only start is printed, so the choice rests solely on end
                // matching this computed day.
                var emax = start.AddMonths(1).AddDays(-1);
                if (emax.ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                {
                    daterange = "时间：" + start.ToString("yyyy-MM") + "月";
                }
                else
                {
                    // The same test for a whole year: an end equal to start plus one year minus
                    // one day prints only the year. Any other range falls through to the explicit
                    // from–to label.
                    emax = start.AddYears(1).AddDays(-1);
                    if (emax.ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                    {
                        daterange = "时间：" + start.ToString("yyyy") + "年";
                    }
                    else
                    {
                        daterange = "时间：" + start.ToString("yyyy-MM-dd") + " 至 " + end.ToString("yyyy-MM-dd");
                    }
                }
            }
            table += "<tr><td colspan=\"" + imax + "\" style=\"text-align:left;border:" + borderStyle + "\">&nbsp;" + daterange + "</td></tr>";
            var head = "<tr style=\"\">";
            head += "<td style=\"font-weight:bolder;width:30pt;border:" + borderStyle + "\">序号</td>";
            // Unlike the other columns, the fee-number and student-id captions are obtained from
            // icommon.GetLabel rather than written as fixed text.
            head += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("feenumber", "缴费代码") + "</td>";
            head += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">费用名称</td>";
            head += "<td style=\"font-weight:bolder;width:63pt;border:" + borderStyle + "\">缴款人姓名</td>";
            head += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("studentid", "学号") + "</td>";
            head += "<td style=\"font-weight:bolder;width:145pt;border:" + borderStyle + "\">缴费期间</td>";
            head += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">单价（元）</td>";
            head += "<td style=\"font-weight:bolder;width:40pt;border:" + borderStyle + "\">数量</td>";
            head += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">优惠（元）</td>";
            head += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">实收（元）</td>";
            head += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">缴费方式</td>";
            head += "<td style=\"font-weight:bolder;width:68pt;border:" + borderStyle + "\">缴费日期</td>";
            head += "<td style=\"font-weight:bolder;width:78pt;border:" + borderStyle + "\">备注</td>";
            head += "</tr>";
            
            table += head;
            
            // Ids of this workspace's fee scales whose number starts with TEST. The filter below
            // excludes any detail pointing at one of them by testing membership in this array
            // inside the query.
            var testIds = db.FeeScale.Where(w => w.wkey == _wkey && w.feenumber.StartsWith("TEST")).Select(s => s.id).ToArray();
            Expression<Func<Models.FeeOrderDetail, bool>> where = c => c.wkey == _wkey && !Enumerable.Contains(testIds, c.feescale);
            if (!string.IsNullOrEmpty(organ))
            {
                // The organ condition is added only when an organ is given; otherwise every organ
                // of the workspace is included.
                where = where.And(a => a.organ == organ);
            }

            int num = 0;
            // All fee scales of the workspace are loaded once, so each row looks up its scale in
            // memory instead of querying per row.
            var feescales = db.FeeScale.Where(a => a.wkey == _wkey).ToList();
            var details = db.FeeOrderDetail.Where(where);
            // Details are joined to their orders and kept only where ispay is 1. They are then
            // joined to the order again to carry the student id alongside payid.
            var paid = details.Join(db.FeeOrder, l => l.feeorder, r => r.id, (l, r) => new { l.feescale, l.feeorder, l.count, l.amount, l.discount, l.begintime, l.endtime, r.ispay, r.payid }).Where(a => a.ispay == 1)
                .Join(db.FeeOrder, l => l.feeorder, r => r.id, (l, r) => new { l.feeorder, l.feescale, l.count, l.amount, l.discount, l.begintime, l.endtime, l.ispay, l.payid, r.student });
            // Joining to Pay supplies the payment time and way. The window compares paytime
            // against the Unix values of start and end inclusively. ToList runs the query once, so
            // the loop and the totals read the same materialised list.
            var list = paid.Join(db.Pay, l => l.payid, r => r.id, (l, r) => new { l.feescale, l.count, l.amount, l.discount, l.begintime, l.endtime, l.student, paytime = r.paytime, payway = r.payway, payamount = r.payamount }).Where(a => a.paytime >= DateTools.GetUnix(this.start) && a.paytime <= DateTools.GetUnix(this.end)).ToList();
            // Sorting by payment time makes the running number num follow payment order.
            foreach (var item in list.OrderBy(a => a.paytime))
            {
                var payway = "";
                // Payment-way codes 1 to 6 map to fixed labels; any other code shows as 其他.
                switch (item.payway)
                {
                    case 1: payway = "现金"; break;
                    case 2: payway = "刷卡"; break;
                    case 3: payway = "微信"; break;
                    case 4: payway = "支付宝"; break;
                    case 5: payway = "银行转账"; break;
                    case 6: payway = "现金余额"; break;
                    default: payway = "其他"; break;
                }
                // The student is fetched with a separate query for every row.
                var student = db.Student.FirstOrDefault(a => a.wkey == _wkey && a.id == item.student);
                var feescale = feescales.Where(a => a.id == item.feescale).FirstOrDefault();
                // A detail whose scale is not in the loaded list gets a placeholder named 其他 with
                // an empty number and zero price, so its price cell comes out blank.
                if (feescale == null)
                {
                    feescale = new Models.FeeScale { name = "其他", feenumber = "", price = 0 };
                }
                var line = "<tr>";
                line += "<td style=\"border:" + borderStyle + "\">" + (++num) + "</td>";
                line += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(feescale.feenumber) + "</td>";
                line += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(feescale.name) + "</td>";
                line += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(student?.name) + "</td>";
                line += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(student?.studentid) + "</td>";
                line += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(item.begintime + " - " + item.endtime) + "</td>";
                // Price is printed only when it is positive.
                line += "<td style=\"text-align:right;border:" + borderStyle + "\">" + (feescale.price > 0 ? feescale.price.ToString("F2") : "") + "</td>";
                // Whole counts drop their decimals: 3 formats as 3.00 and becomes 3, while 2.5
                // stays 2.50.
                line += "<td style=\"border:" + borderStyle + "\">" + item.count.ToString("F2").Replace(".00", "") + "</td>";
                line += "<td style=\"text-align:right;border:" + borderStyle + "\">" + item.discount.ToString("F2") + "</td>";
                // Amount received is amount minus discount; for example, 300 with a 20 discount
                // shows 280.00.
                line += "<td style=\"text-align:right;border:" + borderStyle + "\">" + (item.amount - item.discount).ToString("F2") + "</td>";
                line += "<td style=\"border:" + borderStyle + "\">" + payway + "</td>";
                line += "<td style=\"border:" + borderStyle + "\">" + DateTools.FormatUnix(item.paytime, "yyyy-MM-dd") + "</td>";
                line += "<td style=\"border:" + borderStyle + "\"></td>";
                line += "</tr>";
                // Any cell whose whole text is 0.00, such as a zero discount, is blanked before
                // the row is appended.
                table += line.Replace(">0.00</td>", "></td>");
            }
            // The totals row is written only when at least one data row was, so an empty range
            // shows just the headings and the sign-off row.
            if (num > 0)
            {
                var line = "<tr>";
                line += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                line += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                line += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">合计</td>";
                line += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                line += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                line += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                line += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                // Totals sum the same list the rows came from, using the same count formatting and
                // the same amount-minus-discount rule, so they agree with the column values.
                line += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">" + list.Sum(a => a.count).ToString("F2").Replace(".00", "") + "</td>";
                line += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Sum(a => a.discount).ToString("F2") + "</td>";
                line += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + list.Sum(a => (a.amount - a.discount)).ToString("F2") + "</td>";
                line += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                line += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                line += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                line += "</tr>";
                table += line.Replace(">0.00</td>", "></td>");
            }

            // The sign-off row has 13 borderless cells. The preparer, reviewer and finance
            // captions sit under the second, eighth and eleventh columns.
            string foot = "<tr>";
            foot += "<td style=\"border:0\"></td>";
            foot += "<td style=\"border:0;text-align:left;\">制表：</td>";
            foot += "<td style=\"border:0\"></td>";
            foot += "<td style=\"border:0\"></td>";
            foot += "<td style=\"border:0\"></td>";
            foot += "<td style=\"border:0\"></td>";
            foot += "<td style=\"border:0\"></td>";
            foot += "<td style=\"border:0;text-align:left;\">审核：</td>";
            foot += "<td style=\"border:0\"></td>";
            foot += "<td style=\"border:0\"></td>";
            foot += "<td style=\"border:0;text-align:left;\">财务：</td>";
            foot += "<td style=\"border:0\"></td>";
            foot += "<td style=\"border:0\"></td>";
            foot += "</tr>";

            table += foot;

            // The finished HTML string reaches the shared chart view through ViewBag.
            this.ViewBag.Table = table;
            return View("~/Views/_chart.cshtml");
        }
    }
}
