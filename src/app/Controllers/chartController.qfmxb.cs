/*
 * Builds the arrears report as one HTML table string. Rows are appended to tbody in display order:
 * a title, a period line, headings, one row per unpaid fee detail, a totals row when any exist,
 * and a signature row. The string then goes to a shared chart view through ViewBag.Table. The code
 * reads controller state kept elsewhere in the partial class: db, _wkey, organ, start, end,
 * icommon, borderStyle and summarStyle.
 */
using System;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Wlniao;
using Wlniao.XCore;
using Wlniao.WeAPP;
using Models;

namespace App.Controllers
{
    public partial class chartController : Wlniao.i.iController
    {
        public IActionResult qfmxb()
        {
            // Column count for every row. The title and period rows span it with colspan, so it
            // must change along with the heading, detail, totals and signature rows, which each
            // emit twelve cells.
            int fieldcount = 12;
            string tbody = "";

            //加载标题
            {
                // The organization's full name for organ comes before the title, and the text is
                // HTML-encoded because it comes from data.
                string text = Wlniao.i.Organ.GetFullName(icommon, organ) + "欠费明细表";
                
                tbody += "<tr><td colspan=\"" + fieldcount + "\" style=\"font-weight:bolder;font-size:18pt;line-height:30pt;border:" + borderStyle + "\">" + WebUtility.HtmlEncode(text) + "</td></tr>";
            }
            
            //加载时间
            {
                string text = "日期：" + start.ToString("yyyy-MM-dd");
                // Dates are compared as yyyy-MM-dd strings, so only the calendar day counts and
                // any time of day is ignored. The same start and end day keep the single-day
                // label.
                if(start.ToString("yyyy-MM-dd") != end.ToString("yyyy-MM-dd"))
                {
                    // A range that ends one day short of a month after start is shown as start's
                    // month, such as the 1st through that month's last day. Only the gap is
                    // tested, so start need not fall on the 1st.
                    var comp = start.AddMonths(1).AddDays(-1);
                    if(comp.ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                    {
                        text = "时间：" + start.ToString("yyyy-MM") + "月";
                    }
                    else
                    {
                        // If the month test fails, a range that ends one day short of a year after
                        // start is shown as start's year, such as the 1st of January through the
                        // 31st of December. Any other range prints both days.
                        comp = start.AddYears(1).AddDays(-1);
                        if(comp.ToString("yyyy-MM-dd") == end.ToString("yyyy-MM-dd"))
                        {
                            text = "时间：" + start.ToString("yyyy") + "年";
                        }
                        else
                        {
                            text = "时间：" + start.ToString("yyyy-MM-dd") + " 至 " + end.ToString("yyyy-MM-dd");
                        }
                    }
                }
                tbody += "<tr><td colspan=\"" + fieldcount + "\" style=\"text-align:left;border:" + borderStyle + "\">&nbsp;" + text + "</td></tr>";
            }
            
            //添加标题
            {
                string tr = "<tr style=\"\">";
                tr += "<td style=\"font-weight:bolder;width:30pt;border:" + borderStyle + "\">序号</td>";
                tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + WebUtility.HtmlEncode(icommon.GetLabel("feenumber", "缴费代码")) + "</td>";
                tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">费用名称</td>";
                tr += "<td style=\"font-weight:bolder;width:63pt;border:" + borderStyle + "\">欠费人姓名</td>";
                tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">" + WebUtility.HtmlEncode(icommon.GetLabel("studentid", "学号")) + "</td>";
                tr += "<td style=\"font-weight:bolder;width:145pt;border:" + borderStyle + "\">欠费期间</td>";
                tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">单价（元）</td>";
                tr += "<td style=\"font-weight:bolder;width:40pt;border:" + borderStyle + "\">数量</td>";
                tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">优惠（元）</td>";
                tr += "<td style=\"font-weight:bolder;width:58pt;border:" + borderStyle + "\">应收（元）</td>";
                tr += "<td style=\"font-weight:bolder;width:68pt;border:" + borderStyle + "\">欠费日期</td>";
                tr += "<td style=\"font-weight:bolder;width:78pt;border:" + borderStyle + "\">备注</td>";
                tr += "</tr>";
                tbody += tr;
            }
            // Details are scoped to _wkey. They are narrowed to one organ only when organ is
            // non-empty; an empty organ lists every organ under the key.
            var details = db.FeeOrderDetail.Where(c => c.wkey == _wkey);
            if(!string.IsNullOrEmpty(organ))
            {
                details = details.Where(a => a.organ == organ);
            }
            // Fee scales for the key are loaded into memory once, so the per-row lookup below
            // needs no query.
            var feescales = db.FeeScale.Where(a => a.wkey == _wkey).ToList();
            // The first join to FeeOrder brings in ispay, and only details of orders with ispay
            // equal to 0 are kept. The second join to the same table adds the order's student and
            // create value. ToList runs the query once, so the rows can be both listed and summed.
            var els = details
                .Join(db.FeeOrder, 
                    l => l.feeorder, 
                    r => r.id, 
                    (l, r) => new { 
                        feeorder     = l.feeorder, 
                        feescale     = l.feescale, 
                        count        = l.count,
                        amount       = l.amount,
                        discount     = l.discount,
                        begintime    = l.begintime,
                        endtime      = l.endtime,
                        ispay        = r.ispay,
                        payid        = r.payid
                    })
                .Where(a => a.ispay == 0)
                .Join(db.FeeOrder, 
                    l => l.feeorder, 
                    r => r.id, 
                    (l, r) => new { 
                        feeorder     = l.feeorder, 
                        feescale     = l.feescale, 
                        count        = l.count,
                        amount       = l.amount,
                        discount     = l.discount,
                        begintime    = l.begintime,
                        endtime      = l.endtime,
                        ispay        = l.ispay,
                        payid        = l.payid,
                        student      = r.student,
                        create       = r.create
                    }).ToList()
            ;
            int index = 0;
            foreach(var item in els.OrderBy(a => a.create))
            {
                // The student is fetched with a separate query per row. When none matches, student
                // stays null and the ?. accesses below avoid dereferencing it.
                var student = db.Student.Where(a => a.wkey == _wkey && a.id == item.student).FirstOrDefault();
                var feescale = feescales.Where(a => a.id == item.feescale).FirstOrDefault();
                // A detail with no matching fee scale is shown as 其他 with an empty fee code. Its
                // price of 0 fails the price > 0 test, so the price cell is blank.
                if(feescale == null)
                {
                    feescale = new Models.FeeScale(){
                        name        = "其他",
                        feenumber   = "",
                        price       = 0
                    };
                }
                string tr = "<tr>";
                // index is raised before use, so numbering starts at 1 and its final value shows
                // whether any row was written.
                tr += "<td style=\"border:" + borderStyle + "\">" + (++index) + "</td>";
                tr += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(feescale.feenumber)               + "</td>";
                tr += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(feescale.name)                     + "</td>";
                tr += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(student?.name)                     + "</td>";
                tr += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(student?.studentid)                + "</td>";
                tr += "<td style=\"border:" + borderStyle + "\">" + WebUtility.HtmlEncode(item.begintime                    + " - " + item.endtime) + "</td>";
                tr += "<td style=\"text-align:right;border:" + borderStyle + "\">" + (feescale.price > 0 ? feescale.price.ToString("F2") : "")      + "</td>";
                // Whole quantities drop their decimals: 3 becomes "3.00" and then "3", while 2.5
                // stays "2.50".
                tr += "<td style=\"border:" + borderStyle + "\">" + item.count.ToString("F2").Replace(".00","")      + "</td>";
                tr += "<td style=\"text-align:right;border:" + borderStyle + "\">" + item.discount.ToString("F2")    + "</td>";
                // Amount due is amount minus discount. For example, 100.00 with a discount of
                // 20.00 shows 80.00.
                tr += "<td style=\"text-align:right;border:" + borderStyle + "\">" + (item.amount - item.discount).ToString("F2") + "</td>";
                tr += "<td style=\"border:" + borderStyle + "\">" + Wlniao.DateTools.FormatUnix(item.create, "yyyy-MM-dd") + "</td>";
                tr += "<td style=\"border:" + borderStyle + "\"></td>";
                tr += "</tr>";
                // A cell whose whole content is 0.00, such as a zero discount, is blanked. A value
                // like 10.00 is left alone because the pattern needs the > directly before the 0.
                tbody += tr.Replace(">0.00</td>", "></td>");
            }
            // The totals row is written only after at least one detail row, so an empty report has
            // none.
            if(index > 0)
            {
                //添加合计
                string tr = "<tr>";
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">合计</td>";
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                
                // Totals are summed over the same els list as the rows and sit in the eighth to
                // tenth cells, under quantity, discount and amount due. The quantity total drops
                // .00 like the rows do.
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\">" + els.Sum(a => a.count).ToString("F2").Replace(".00", "") + "</td>";
                tr += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + els.Sum(a => a.discount).ToString("F2") + "</td>";
                tr += "<td style=\"" + summarStyle + "text-align:right;border:" + borderStyle + "\">" + els.Sum(a => a.amount - a.discount).ToString("F2") + "</td>";
                
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tr += "<td style=\"" + summarStyle + "border:" + borderStyle + "\"></td>";
                tr += "</tr>";

                tbody += tr.Replace(">0.00</td>", "></td>");
            }
            {
                // The signature row is always added and has no borders. It puts the preparer,
                // reviewer and finance labels in the second, seventh and tenth cells.
                string tr = "<tr>";
                tr += "<td style=\"border:0\"></td>";
                tr += "<td style=\"border:0;text-align:left;\">制表：</td>";
                tr += "<td style=\"border:0\"></td>";
                tr += "<td style=\"border:0\"></td>";
                tr += "<td style=\"border:0\"></td>";
                tr += "<td style=\"border:0\"></td>";
                tr += "<td style=\"border:0;text-align:left;\">审核：</td>";
                tr += "<td style=\"border:0\"></td>";
                tr += "<td style=\"border:0\"></td>";
                tr += "<td style=\"border:0;text-align:left;\">财务：</td>";
                tr += "<td style=\"border:0\"></td>";
                tr += "<td style=\"border:0\"></td>";
                tr += "</tr>";
                tbody += tr;
            }
            // tbody holds finished markup, with data text already encoded, for the shared chart
            // view to place.
            ViewBag.Table = tbody;
            return View("~/Views/_chart.cshtml");
        }
    }
}
