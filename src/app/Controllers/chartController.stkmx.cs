/*
 * Builds an HTML table of paid fee items and refunds for the period between start and end,
 * optionally limited to one organ, and hands it to the shared chart view. Payments come from
 * joining order details to their orders and pay records, filtered by pay time. Refunds in state 3
 * are added to the same dynamic list as negative rows, so sorting and totals treat both kinds
 * alike and the totals net refunds against payments. Each row looks up its fee scale and student,
 * formats price, count and pay way, and blanks cells that would show 0.00. A totals row is written
 * only when rows exist, and a signature footer always closes the table; the period, organ, tenant
 * key, database and styles come from shared controller state.
 */
using Microsoft.AspNetCore.Mvc;
using Wlniao;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;
using Models;
using System;

namespace App.Controllers
{
    public partial class chartController : Wlniao.i.iController
    {
        //收退款明细表
        public IActionResult stkmx()
        {
            // Colspan for the title and date rows; it must stay equal to the 14 cells written in
            // the header, every data row, the totals row and the footer.
            int cols = 14;
            string tab = "";
            string title = HtmlText(Wlniao.i.Organ.GetFullName(icommon, organ)) + "收退款明细表";
            tab = tab + "<tr><td colspan=\"" + cols + "\" style=\"font-weight:bolder;font-size:18pt;line-height:30pt;border:" + borderStyle + "\">" + title + "</td></tr>";

            // Chooses the period label: a single day prints one date, an end equal to start plus
            // one month minus one day prints the month of start, start plus one year minus one day
            // prints its year, and any other span prints both dates as a range.
            string date = "日期：" + start.ToString("yyyy-MM-dd");
            if (start.ToString("yyyy-MM-dd") != end.ToString("yyyy-MM-dd"))
            {
                //可能是查询的月度或者年度
                DateTime chkend = start.AddMonths(1);
                chkend = chkend.AddDays(-1);
                if (chkend.ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                {
                    date = "时间：" + start.ToString("yyyy-MM") + "月";
                }
                else
                {
                    chkend = start.AddYears(1);
                    chkend = chkend.AddDays(-1);
                    if (chkend.ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                    {
                        date = "时间：" + start.ToString("yyyy") + "年";
                    }
                    else
                    {
                        date = "时间：" + start.ToString("yyyy-MM-dd") + " 至 " + end.ToString("yyyy-MM-dd");
                    }
                }
            }
            tab = tab + "<tr><td colspan=\"" + cols + "\" style=\"text-align:left;border:" + borderStyle + "\">&nbsp;" + date + "</td></tr>";


            //设置table标题
            string thead = "<tr style=\"\">";
            // Column order here fixes the order every data row follows; three headings come from
            // icommon.GetLabel with a default text, so their wording can vary by configuration.
            thead = thead + "<td style=\"font-weight:bolder;width:30pt;border:" + borderStyle + "\">序号</td>";
            thead = thead + "<td style=\"font-weight:bolder;width:53pt;border:" + borderStyle + "\">" + icommon.GetLabel("feenumber", "缴费代码") + "</td>";
            thead = thead + "<td style=\"font-weight:bolder;width:53pt;border:" + borderStyle + "\">" + icommon.GetLabel("scaleproduct", "产品名称") + "</td>";
            thead = thead + "<td style=\"font-weight:bolder;width:53pt;border:" + borderStyle + "\">费用名称</td>";
            thead = thead + "<td style=\"font-weight:bolder;width:63pt;border:" + borderStyle + "\">缴款人姓名</td>";
            thead = thead + "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("studentid", "学号") + "</td>";
            thead = thead + "<td style=\"font-weight:bolder;width:118pt;border:" + borderStyle + "\">收据编号</td>";
            thead = thead + "<td style=\"font-weight:bolder;width:140pt;border:" + borderStyle + "\">缴费期间</td>";
            thead = thead + "<td style=\"font-weight:bolder;width:52pt;border:" + borderStyle + "\">单价（元）</td>";
            thead = thead + "<td style=\"font-weight:bolder;width:40pt;border:" + borderStyle + "\">数量</td>";
            thead = thead + "<td style=\"font-weight:bolder;width:52pt;border:" + borderStyle + "\">实收（元）</td>";
            thead = thead + "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">缴费方式</td>";
            thead = thead + "<td style=\"font-weight:bolder;width:68pt;border:" + borderStyle + "\">缴费日期</td>";
            thead = thead + "<td style=\"font-weight:bolder;width:78pt;border:" + borderStyle + "\">备注</td>";
            thead = thead + "</tr>";
            tab = tab + thead;

            // Running row number, shown in the first column; it also decides whether the totals
            // row is written, since it stays 0 when the combined list is empty.
            int i = 0;
            // Ids of this tenant's fee scales whose fee number starts with "TEST"; both the
            // payment query and the refund query drop anything that references them.
            string[] testIds = db.FeeScale.Where(w => w.wkey == _wkey && w.feenumber.StartsWith("TEST")).Select(s => s.id).ToArray();
            Expression<Func<FeeOrderDetail, bool>> chk = c => c.wkey == _wkey && !testIds.Contains(c.feescale);
            // The organ condition is added only when organ is set; with an empty organ every organ
            // of the tenant is included.
            if (!string.IsNullOrEmpty(organ))
            {
                chk = chk.And(a => a.organ == organ);
            }
            // Loaded once so each row finds its fee scale in memory rather than by a query per
            // row.
            var feescales = db.FeeScale.Where(a => a.wkey == _wkey).ToList();
            // Joins each detail to its order and keeps only paid orders (ispay 1), joins the order
            // again for the student, then joins the pay record through the order's payid to get
            // pay time, pay way and the receipt number shown later. Only pays whose time lies
            // between the Unix values of start and end remain. Making it a List<dynamic> lets
            // refund rows of a different anonymous shape be appended.
            var list = db.FeeOrderDetail.Where(chk).Join(db.FeeOrder, l => l.feeorder, r => r.id, (l, r) => new { l.feescale, l.feeorder, l.price, l.count, l.amount, l.discount, l.begintime, l.endtime, r.ispay, r.payid })
                .Where(a => a.ispay == 1).Join(db.FeeOrder, l => l.feeorder, r => r.id, (l, r) => new { l.feeorder, l.feescale, l.price, l.count, l.amount, l.discount, l.begintime, l.endtime, l.payid, r.student })
                .Join(db.Pay, l => l.payid, r => r.id, (l, r) => new { l.feescale, l.price, l.count, l.amount, l.discount, l.begintime, l.endtime, l.student, r.paytime, r.payway, r.payid })
                .Where(a => a.paytime >= DateTools.GetUnix(start) && a.paytime <= DateTools.GetUnix(end)).ToList<dynamic>();
            // Refunds count only in state 3, with a create time in the same Unix range and no test
            // fee scale; the organ condition mirrors the payment query.
            Expression<Func<Refund, bool>> chkRefund = c => c.wkey == _wkey && c.state == 3 && c.create >= DateTools.GetUnix(start) && c.create <= DateTools.GetUnix(end) && !testIds.Contains(c.feescale);
            if (!string.IsNullOrEmpty(organ))
            {
                chkRefund = chkRefund.And(a => a.organ == organ);
            }
            foreach (var refund in db.Refund.Where(chkRefund).ToList())
            {
                // Each refund becomes a row with negated count and amount, zero discount, empty
                // period and receipt, its create time as paytime, and pay way bank when
                // refund.payway is 1, retainer otherwise.
                list.Add(new { student = refund.student, feescale = refund.feescale, price = refund.price, count = 0 - refund.count, amount = (0 - refund.amount), discount = 0d, begintime = "", endtime = "", payid = "", paytime = refund.create, payway = refund.payway == 1 ? (int)PaywayEnum.bank : (int)PaywayEnum.retainer });
            }
            // Ordering by paytime interleaves payments and refunds chronologically, and the row
            // numbers follow this order.
            foreach (var item in list.OrderBy(a => a.paytime))
            {
                string payway = "";
                // Pay way codes map to display names; any code not listed shows as 其他.
                switch ((int)item.payway)
                {
                    case 1: payway = "现金"; break;
                    case 2: payway = "刷卡"; break;
                    case 3: payway = "微信"; break;
                    case 4: payway = "支付宝"; break;
                    case 5: payway = "银行转账"; break;
                    case 6: payway = "现金余额"; break;
                    case -1: payway = "退费"; break;
                    default: payway = "其他"; break;
                }
                string student = item.student;
                // One student query per row; a missing student leaves the name and student id
                // cells empty through the null-conditional access and HtmlText.
                Student stu = db.Student.Where(a => a.wkey == _wkey && a.id == student).FirstOrDefault();
                var fs = feescales.Where(a => a.id == item.feescale).FirstOrDefault();
                // A fee scale not in the tenant list is replaced by a placeholder named 其他 with an
                // empty fee number; its product is null, so that cell renders empty.
                if (fs == null)
                {
                    fs = new FeeScale() { name = "其他", feenumber = "", price = 0 };
                }
                // Unit price is derived as net amount over count, e.g. amount 100, discount 10 and
                // count 3 give 30.00; a stored price whose text contains a decimal point replaces
                // the derived value.
                double amount = item.amount - item.discount;
                double price = amount / Math.Round(item.count, 6);
                string str_price = price.ToString("F2");
                if (item.price != null && item.price.ToString().Contains("."))
                {
                    str_price = item.price.ToString();
                }
                // Only prices whose decimals are 00 or 50 keep them; any other fraction is cut to
                // .00, so a derived 100 / 3 = 33.33 prints as 33.00 while 12.50 stays.
                string[] str_prices = str_price.SplitBy(".");
                if (str_prices.Length == 2 && str_prices[1] != "00" && str_prices[1] != "50")
                {
                    str_price = str_prices[0] + ".00";
                }
                string str = "<tr>";
                // The prefix increment makes numbering start at 1.
                str = str + "<td style=\"border:" + borderStyle + "\">" + ++i + "</td>";
                str = str + "<td style=\"border:" + borderStyle + "\">" + HtmlText(fs.feenumber) + "</td>";
                str = str + "<td style=\"border:" + borderStyle + "\">" + HtmlText(fs.product) + "</td>";
                str = str + "<td style=\"border:" + borderStyle + "\">" + HtmlText(fs.name) + "</td>";
                str = str + "<td style=\"border:" + borderStyle + "\">" + HtmlText(stu?.name) + "</td>";
                str = str + "<td style=\"border:" + borderStyle + "\">" + HtmlText(stu?.studentid) + "</td>";
                str = str + "<td style=\"border:" + borderStyle + "\">&nbsp;" + HtmlText(item.payid) + "&nbsp;</td>";
                str = str + "<td style=\"border:" + borderStyle + "\">" + HtmlText(item.begintime) + " - " + HtmlText(item.endtime) + "</td>";
                str = str + "<td style=\"text-align:right;border:" + borderStyle + "\">" + str_price + "</td>";
                // Count uses two decimals with ".00" stripped, so 2 prints as 2 and 1.5 as 1.50;
                // refund rows show negative counts.
                str = str + "<td style=\"border:" + borderStyle + "\">" + (item.count.ToString("F2").Replace(".00", "")) + "</td>";
                // The same net amount the price was derived from; refund rows print it negative.
                str = str + "<td style=\"text-align:right;border:" + borderStyle + "\">" + (item.amount - item.discount).ToString("F2") + "</td>";
                str = str + "<td style=\"border:" + borderStyle + "\">" + payway + "</td>";
                str = str + "<td style=\"border:" + borderStyle + "\">" + DateTools.FormatUnix(item.paytime, "yyyy-MM-dd") + "</td>";
                str = str + "<td style=\"border:" + borderStyle + "\"></td>";
                str = str + "</tr>";
                // Any cell whose whole content is 0.00 is blanked, such as a zero price or net
                // amount.
                tab = tab + str.Replace(">0.00</td>", "></td>");
            }
            //加个合计
            if (i > 0)
            {
                // Totals sum count and net amount over the whole list, so refunds reduce both; the
                // count total gets the same ".00" stripping, e.g. 5.00 prints 5.
                string str = "<tr>";
                str = str + "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                str = str + "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                str = str + "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                str = str + "<td style=\"" + summarStyle + "border:" + borderStyle + "\">合计</td>";
                str = str + "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                str = str + "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                str = str + "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                str = str + "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                str = str + "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                str = str + "<td style=\"" + summarStyle + "border:" + borderStyle + "\">" + (list.Sum(a => (double)a.count).ToString("F2")).Replace(".00", "") + "</td>";
                str = str + "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + (list.Sum(a => (double)a.amount - (double)a.discount).ToString("F2")) + "</td>";
                str = str + "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                str = str + "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                str = str + "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                str = str + "</tr>";
                tab = tab + str.Replace(">0.00</td>", "></td>");
            }

            //加页脚信息
            string foot = "<tr>";
            // Borderless footer of 14 cells, matching cols, holding the preparer, reviewer and
            // finance signature labels.
            foot = foot + "<td style=\"border:0\"></td>";
            foot = foot + "<td style=\"border:0\"></td>";
            foot = foot + "<td style=\"border:0;text-align:left;\">制表：</td>";
            foot = foot + "<td style=\"border:0\"></td>";
            foot = foot + "<td style=\"border:0\"></td>";
            foot = foot + "<td style=\"border:0\"></td>";
            foot = foot + "<td style=\"border:0\"></td>";
            foot = foot + "<td style=\"border:0\"></td>";
            foot = foot + "<td style=\"border:0;text-align:left;\">审核：</td>";
            foot = foot + "<td style=\"border:0\"></td>";
            foot = foot + "<td style=\"border:0\"></td>";
            foot = foot + "<td style=\"border:0;text-align:left;\">财务：</td>";
            foot = foot + "<td style=\"border:0\"></td>";
            foot = foot + "<td style=\"border:0\"></td>";
            foot = foot + "</tr>";
            tab = tab + foot;
            // The finished rows reach the shared chart view through ViewBag.Table.
            ViewBag.Table = tab;
            return View("~/Views/_chart.cshtml");
        }

        /// <summary>
        /// Turns any value into text with Convert.ToString, which gives an empty string for null,
        /// then HTML-encodes it so names and codes render as text, not markup.
        /// </summary>
        private static string HtmlText(object value)
        {
            return System.Net.WebUtility.HtmlEncode(System.Convert.ToString(value));
        }
    }
}
