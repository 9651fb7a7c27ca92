/*
 * Builds the collection summary report as one HTML table string and hands it to the shared chart
 * view through ViewBag.Table. Paid order lines whose payment falls in the start–end window are
 * grouped by fee scale and then by unit price, with one row per group and the amounts split into a
 * column per payment way. Refunds with state 3 in the same window follow as negative rows grouped
 * the same way, and a totals row combines both before a borderless signature row. The cash and
 * card columns exist only when their settings read "true", so every row adds or drops those cells
 * in step with headSpan. It reads db, _wkey, organ, start, end, icommon, borderStyle and
 * summarStyle from elsewhere in the partial class.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using Wlniao;
using Wlniao.i;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;


using Models;
namespace App.Controllers
{
    public partial class chartController : iController
    {


        public IActionResult skhzb()
        {
            // testIds starts empty and is replaced by the query further down before either filter
            // uses it.
            var testIds = new string[0];
            // Each optional column is shown only when its setting is exactly the string "true".
            // The comparison is case-sensitive, so "True" or "false" hides the column.
            var isPay1 = (icommon.Setting("payway1","true") == "true");
            var isPay2 = (icommon.Setting("payway2","true") == "true");
            // Eleven columns are always present, and headSpan adds one for each enabled optional
            // column, so both enabled gives 13. It sets the colspan of the title and period rows,
            // so it must equal the cell count of every other row.
            var headSpan = 11;
            if (isPay1)
            {
                headSpan++;
            }
            if (isPay2)
            {
                headSpan++;
            }
            string str = "";
            // The organization's full name for organ comes before the title, and the text is
            // HTML-encoded because it comes from data.
            string title = Wlniao.i.Organ.GetFullName(icommon, organ);
            title += "收款汇总表";
            str += "<tr><td colspan=\"" + headSpan + "\" style=\"font-weight:bolder;font-size:18pt;line-height:30pt;border:" + borderStyle + "\">" + WebUtility.HtmlEncode(title) + "</td></tr>";


            // Only the calendar day counts, since dates are compared as yyyy-MM-dd text. A range
            // ending one day short of a month after start prints start's month, one ending one day
            // short of a year prints start's year, and any other range prints both days.
            string tip = "日期：" + start.ToString("yyyy-MM-dd");
            if (start.ToString("yyyy-MM-dd") != end.ToString("yyyy-MM-dd"))
            {
                if (start.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                {
                    tip = "时间：" + start.ToString("yyyy-MM") + "月";
                }
                else if (start.AddYears(1).AddDays(-1).ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                {
                    tip = "时间：" + start.ToString("yyyy") + "年";
                }
                else
                {
                    tip = "时间：" + start.ToString("yyyy-MM-dd") + " 至 " + end.ToString("yyyy-MM-dd");
                }
            }
            str += "<tr><td colspan=\"" + headSpan + "\" style=\"text-align:left;border:" + borderStyle + "\">&nbsp;" + tip + "</td></tr>";

            // The fee-number and product captions come from icommon.GetLabel with fixed fallbacks.
            // The cash and card headings are added under the same flags that raised headSpan.
            string headtr = "<tr style=\"\">";
            headtr += "<td style=\"font-weight:bolder;width:30pt;border:" + borderStyle + "\">" + "序号" + "</td>";
            headtr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("feenumber", "缴费代码") + "</td>";
            headtr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + icommon.GetLabel("scaleproduct", "产品名称") + "</td>";
            headtr += "<td style=\"font-weight:bolder;width:78pt;border:" + borderStyle + "\">费用名称</td>";
            headtr += "<td style=\"font-weight:bolder;width:52pt;border:" + borderStyle + "\">单价（元）</td>";
            headtr += "<td style=\"font-weight:bolder;width:52pt;border:" + borderStyle + "\">销售数量</td>";
            if (isPay1)
            {
                headtr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">现金</td>";
            }
            if (isPay2)
            {
                headtr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">刷卡</td>";
            }
            headtr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">在线支付</td>";
            headtr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">现金余额</td>";
            headtr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">银行转账</td>";
            headtr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">总金额</td>";
            headtr += "<td style=\"font-weight:bolder;width:70pt;border:" + borderStyle + "\">备注</td>";
            headtr += "</tr>";
            str += headtr;
            // Fee scales whose number starts with TEST are collected once. Both the payment filter
            // and the refund filter exclude rows that point at one of them.
            testIds = (from w in db.FeeScale where w.wkey == _wkey && w.feenumber.StartsWith("TEST") select w.id).ToArray();
            // The filter is an expression so that And can append the organ condition. An empty
            // organ leaves every organ under _wkey included.
            Expression<Func<Models.FeeOrderDetail, bool>> where = c => c.wkey == _wkey && !testIds.Contains(c.feescale);
            if (!string.IsNullOrEmpty(organ))
            {
                where = where.And(a => a.organ == organ);
            }

            // i numbers payment rows and refund rows in one running sequence, and its final value
            // decides whether the totals row is written.
            var i = 0;
            // Details are joined to their orders and kept only where ispay is 1, then joined to
            // Pay for payment time and way. payamount is amount minus discount, and price is
            // payamount per unit as two-decimal text, so amount 300, discount 20 and count 2 give
            // "140.00". The paytime window includes both ends, and ToList runs the query once so
            // the groups and the totals read the same list.
            var datalist = db.FeeOrderDetail.Where(where).Join(db.FeeOrder, a => a.feeorder, b => b.id, (a, b) => new
            {
                feescale = a.feescale,
                count = a.count,
                amount = a.amount,
                discount = a.discount,
                ispay = b.ispay,
                payid = b.payid,
            }).Where(a => a.ispay == 1).Join(db.Pay, t => t.payid, c => c.id, (a, c) => new
            {
                feescale = a.feescale,
                count = a.count,
                amount = a.amount,
                discount = a.discount,
                ispay = a.ispay,
                payid = a.payid,
                paytime = c.paytime,
                payway = c.payway,
                payamount = a.amount - a.discount,
                price = ((a.amount - a.discount) / a.count).ToString("F2")
            }).Where(a => a.paytime >= Wlniao.DateTools.GetUnix(start) && a.paytime <= Wlniao.DateTools.GetUnix(end)).ToList();
            // Distinct fee scale ids are visited in ascending order, and each id's scale is
            // queried separately. An id with no match gets a placeholder named 其他 with an empty
            // fee code.
            foreach (var _item in datalist.Select(a => a.feescale).OrderBy(a => a).Distinct())
            {
                var scale = db.FeeScale.Where(a => a.wkey == _wkey && a.id == _item).FirstOrDefault();
                if (scale == null)
                {
                    scale = new Models.FeeScale()
                    {
                        name = "其他",
                        feenumber = "",
                        price = 0,
                    };
                }
                // Prices are text, so they sort descending as strings, and "90.00" comes before
                // "140.00". Lines whose per-unit amounts format to the same two decimals share one
                // row.
                var pricelist = datalist.Where(a => a.feescale == _item).Select(a => a.price).OrderByDescending(a => a).Distinct().ToArray();
                foreach (var price in pricelist)
                {
                    // _list holds this scale's lines at this price, and every amount on the row is
                    // summed over it.
                    var _list = datalist.Where(a => a.feescale == _item && a.price == price).ToList();
                    var sumamountcash = 0.0;
                    var sumamountcard = 0.0;

                    var row = "<tr>";
                    // i is raised before use, so numbering starts at 1.
                    row += "<td style=\"border:" + borderStyle + "\">" + ++i + "</td>";
                    row += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(scale.feenumber) + "</td>";
                    row += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(scale.product) + "</td>";
                    row += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(scale.name) + "</td>";
                    // The price cell shows the group's per-unit text rather than the scale's
                    // stored price.
                    row += "<td style=\"text-align:right;border:" + borderStyle + "\">" + price + "</td>";
                    // Whole quantities drop their decimals: 3 formats as 3.00 and becomes 3, while
                    // 2.5 stays 2.50.
                    row += "<td style=\"border:" + borderStyle + "\">" + _list.Sum(a => a.count).ToString("F2").Replace(".00", "") + "</td>";
                    if (isPay1)
                    {
                        // Cash sums lines with the manual payment way and card sums manual_bank
                        // lines. Each is computed only when its column is shown.
                        sumamountcash = _list.Where(a => a.payway == (int)PaywayEnum.manual).Sum(a => a.payamount);
                        row += "<td style=\"text-align:right;border:" + borderStyle + "\">" + sumamountcash.ToString("F2") + "</td>";
                    }
                    if (isPay2)
                    {
                        sumamountcard = _list.Where(a => a.payway == (int)PaywayEnum.manual_bank).Sum(a => a.payamount);
                        row += "<td style=\"text-align:right;border:" + borderStyle + "\">" + sumamountcard.ToString("F2") + "</td>";
                    }
                    // The online, balance and transfer columns sum the weixin, retainer and bank
                    // payment ways.
                    var sumamountzf = _list.Where(a => a.payway == (int)PaywayEnum.weixin).Sum(a => a.payamount);
                    row += "<td style=\"text-align:right;border:" + borderStyle + "\">" + sumamountzf.ToString("F2") + "</td>";
                    var sumamountbalance = _list.Where(a => a.payway == (int)PaywayEnum.retainer).Sum(a => a.payamount);
                    row += "<td style=\"text-align:right;border:" + borderStyle + "\">" + sumamountbalance.ToString("F2") + "</td>";
                    var sumamounttrans = _list.Where(a => a.payway == (int)PaywayEnum.bank).Sum(a => a.payamount);
                    row += "<td style=\"text-align:right;border:" + borderStyle + "\">" + sumamounttrans.ToString("F2") + "</td>";
                    // The total sums every line in the group, so a payment way without a column,
                    // or with its column hidden, still counts. For example, 50.00 in cash and
                    // 80.00 online with cash hidden still total 130.00.
                    var sumamount = _list.Sum(a => a.payamount);
                    row += "<td style=\"text-align:right;border:" + borderStyle + "\">" + sumamount.ToString("F2") + "</td>";
                    row += "<td style=\"border:" + borderStyle + "\"></td>";
                    row += "</tr>";
                    // A cell whose whole text is 0.00 is blanked. A value like 10.00 is kept
                    // because the pattern needs the > directly before the 0.
                    str += row.Replace(">0.00</td>", "></td>");
                }
            }

            #region 存取款
            // Refunds are windowed by their create time against the same inclusive Unix bounds,
            // not by payment time. The organ condition is appended the same way as for payments.
            Expression<Func<Models.Refund, bool>> refundWhere = c => c.wkey == _wkey && c.state == 3 && c.create >= Wlniao.DateTools.GetUnix(start) && c.create <= Wlniao.DateTools.GetUnix(end) && !testIds.Contains(c.feescale);
            if (!string.IsNullOrEmpty(organ))
            {
                refundWhere = refundWhere.And(a => a.organ == organ);
            }
            // These running sums gather the negative refund figures from every refund row for use
            // in the totals row.
            var refundSumSave = 0.00;
            var refundSumExit = 0.00;
            var refundSumOut = 0.00;

            var refundCount = db.Refund.Where(refundWhere).Count();
            // A refund's price is its stored text when present, otherwise amount per count as
            // two-decimal text, so refunds group on the same kind of key as payments.
            var refundlist = db.Refund.Where(refundWhere)
                .Select(a => new
                {
                    feescale = a.feescale,
                    amount = a.amount,
                    count = a.count,
                    payway = a.payway,
                    price = string.IsNullOrEmpty(a.price) ? (a.amount / a.count).ToString("F2") : a.price,
                }).ToList();
            // Refunds are grouped by scale and then by price like the payment rows, with the same
            // placeholder for an unknown scale.
            foreach (var _item in refundlist.Select(a => a.feescale).OrderBy(a => a).Distinct())
            {
                var scale = db.FeeScale.Where(a => a.wkey == _wkey && a.id == _item).FirstOrDefault();
                if (scale == null)
                {
                    scale = new Models.FeeScale()
                    {
                        name = "其他",
                        feenumber = "",
                        price = 0,
                    };
                }
                var pricelist = refundlist.Where(a => a.feescale == _item).Select(a => a.price).OrderByDescending(a => a).Distinct().ToArray();
                foreach (var price in pricelist)
                {
                    var _list = refundlist.Where(a => a.feescale == _item && a.price == price).ToList();
                    // Refund figures are negated. The count covers every refund in the group,
                    // payway 0 amounts go to sumSave and payway 1 amounts to sumOut. Two refunds
                    // of 1 unit at 50 with payway 0 give -2 and -100.00, and refunds with any
                    // other payway lower the count but add no amount.
                    var sumExit = (0 - _list.Sum(a => a.count));
                    var sumSave = (0 - _list.Where(a => a.payway == 0).Sum(a => a.amount));
                    var sumOut = (0 - _list.Where(a => a.payway == 1).Sum(a => a.amount));
                    refundSumExit += sumExit;
                    refundSumSave += sumSave;
                    refundSumOut += sumOut;

                    //由于原来金额计算没有四舍五入，导致导出报表格式错误，如下处理修复
                    var tempprice = price;
                    // When the split gives two parts whose decimals are neither 00 nor 50, only
                    // the whole part is shown, so "33.33" becomes "33.00" while "12.50" stays. The
                    // grouping above still used the unchanged price.
                    var temparr = price.SplitBy(".");
                    if (temparr.Length == 2)
                    {
                        if (temparr[1] != "00" && temparr[1] != "50")
                        {
                            tempprice = temparr[0] + ".00";
                        }
                    }
                    var row = "<tr>";
                    row += "<td style=\"border:" + borderStyle + "\">" + ++i + "</td>";
                    row += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(scale.feenumber) + "</td>";
                    row += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(scale.product) + "</td>";
                    row += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(scale.name) + "</td>";
                    row += "<td style=\"text-align:right;border:" + borderStyle + "\">" + WebUtility.HtmlEncode(tempprice) + "</td>";
                    // The count cell shows the negative refunded quantity, and the cash, card and
                    // online cells stay empty.
                    row += "<td style=\"border:" + borderStyle + "\">" + sumExit.ToString("F2").Replace(".00", "") + "</td>";
                    if (isPay1)
                    {
                        row += "<td style=\"text-align:right;border:" + borderStyle + "\"></td>";
                    }
                    if (isPay2)
                    {
                        row += "<td style=\"text-align:right;border:" + borderStyle + "\"></td>";
                    }
                    row += "<td style=\"text-align:right;border:" + borderStyle + "\"></td>";
                    // sumSave sits under the balance heading and sumOut under the transfer
                    // heading, and their sum goes under the total heading.
                    row += "<td style=\"text-align:right;border:" + borderStyle + "\">" + sumSave.ToString("F2") + "</td>";
                    row += "<td style=\"text-align:right;border:" + borderStyle + "\">" + sumOut.ToString("F2") + "</td>";
                    row += "<td style=\"text-align:right;border:" + borderStyle + "\">" + (sumSave + sumOut).ToString("F2") + "</td>";
                    row += "<td style=\"border:" + borderStyle + "\"></td>";
                    row += "</tr>";
                    str += row.Replace(">0.00</td>", "></td>");
                }

                #endregion

            }
            // The totals row appears when any payment or refund row was written. 合计 sits in the
            // fourth cell, under the fee name heading.
            if (i > 0)
            {
                var summartr = "<tr>";
                summartr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                summartr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                summartr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                summartr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">合计</td>";
                summartr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                // The count total adds the negative refunded count to the paid count, so 10 sold
                // and 2 refunded shows 8.
                summartr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">" + (datalist.Sum(a => a.count) + refundSumExit).ToString("F2").Replace(".00", "") + "</td>";
                if (isPay1)
                {
                    // The cash, card and online totals come from payments only, because refund
                    // rows leave those cells blank.
                    summartr += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + datalist.Where(a => a.payway == (int)PaywayEnum.manual).Sum(a => a.payamount).ToString("F2") + "</td>";
                }
                if (isPay2)
                {
                    summartr += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + datalist.Where(a => a.payway == (int)PaywayEnum.manual_bank).Sum(a => a.payamount).ToString("F2") + "</td>";
                }
                summartr += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + datalist.Where(a => a.payway == (int)PaywayEnum.weixin).Sum(a => a.payamount).ToString("F2") + "</td>";
                // The balance and transfer totals add the refund sums. The grand total is every
                // payamount plus both refund sums, so it equals the sum of the total column above.
                summartr += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + (datalist.Where(a => a.payway == (int)PaywayEnum.retainer).Sum(a => a.payamount) + refundSumSave).ToString("F2") + "</td>";
                summartr += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + (datalist.Where(a => a.payway == (int)PaywayEnum.bank).Sum(a => a.payamount) + refundSumOut).ToString("F2") + "</td>";
                summartr += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + (datalist.Sum(a => a.payamount) + refundSumSave + refundSumOut).ToString("F2") + "</td>";
                summartr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                summartr += "</tr>";
                str += summartr.Replace(">0.00</td>", "></td>");
            }
            // The signature row has no borders, and 制表 sits in the third cell. One padding cell
            // per enabled optional column keeps its cell count equal to headSpan, so 审核 always has
            // five cells after it and 财务 two.
            var sigtr = "<tr>";
            sigtr += "<td style=\"border:0\"></td>";
            sigtr += "<td style=\"border:0\"></td>";
            sigtr += "<td style=\"border:0;text-align:left;\">制表：</td>";
            sigtr += "<td style=\"border:0\"></td>";
            sigtr += "<td style=\"border:0\"></td>";
            if (isPay1)
            {
                sigtr += "<td style=\"border:0\"></td>";
            }
            if (isPay2)
            {
                sigtr += "<td style=\"border:0\"></td>";
            }
            sigtr += "<td style=\"border:0;text-align:left;\">审核：</td>";
            sigtr += "<td style=\"border:0\"></td>";
            sigtr += "<td style=\"border:0\"></td>";
            sigtr += "<td style=\"border:0;text-align:left;\">财务：</td>";
            sigtr += "<td style=\"border:0\"></td>";
            sigtr += "<td style=\"border:0\"></td>";
            sigtr += "</tr>";
            str += sigtr;
            // The finished markup, with data text encoded where the rows encode it, goes to the
            // shared chart view.
            ViewBag.Table = str;
            return View("~/Views/_chart.cshtml");
        }
    }
}
