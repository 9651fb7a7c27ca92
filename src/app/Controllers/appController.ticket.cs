/*
 * Shows a printable receipt for one payment found under the current _wkey, and lets a super user
 * delete that payment when method is delete. A missing or unpaid payment ends early, with an error
 * message, a soft-delete of a leftover prepaid record, or a redirect to the payment page. For a
 * paid one, its fee order items or its single prepaid record become an HTML table string handed to
 * the view through ViewBag, padded to four rows. The rows' summed total must equal the payment
 * amount before the view fields are filled. That total is also written out in Chinese currency
 * words. Deleting a fee order payment only marks the payment, the order and its items with a
 * "del|" prefix, while a prepaid payment and its record are removed outright.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using Newtonsoft.Json;
using Wlniao;
using Wlniao.Text;
using Wlniao.XCore;
using Wlniao.WeAPP;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using System.Data.Common;
using Wlniao.i;
using System.Net.Http;
using System.Net.Http.Headers;
using Models;

namespace App.Controllers
{
    /// <summary>
    /// app API控制器
    /// </summary>
    public partial class appController : iController
    {
        /// <summary>
        /// 单据
        /// </summary>
        public IActionResult ticket()
        {
            // The id may be either the numeric payid or the row id; an empty one renders the view
            // with only errorMsg set.
            var id = GetRequest("id", "");
            // One border style is used by every generated cell and is also passed to the view, so
            // the page can draw matching borders.
            var bd = "2px solid #111111";
            if (string.IsNullOrEmpty(id))
            {
                errorMsg = "未指定要查看的单据";
                return View("~/Views/app/ticket.cshtml");
            }
            Models.Pay pay = null;
            // A numeric id such as "12345" is matched against payid, and anything else against id.
            if (StringUtil.IsNumber(id))
            {
                pay = db.Pay.Where(a => a.wkey == _wkey && a.payid == id).FirstOrDefault();
            }
            else
            {
                pay = db.Pay.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
            }
            if (pay == null)
            {
                // When no payment matches, an optional retainer id lets a leftover prepaid record
                // be cleaned up instead.
                var retainerId = GetRequest("retainer", "");
                Models.RetainerFee rt = string.IsNullOrEmpty(retainerId) ? null : db.RetainerFee.Where(a => a.id == retainerId && a.wkey == _wkey).FirstOrDefault();
                // The record is cleaned only when it is not already marked deleted, is unpaid, and
                // the caller has School_Retainer_Delete on its organ. Prefixing wkey with "del|"
                // hides it from every query that matches wkey to _wkey.
                if (rt != null && !rt.wkey.StartsWith("del") && rt.ispay == 0 && PermissionOrgan(rt.organ, "School_Retainer_Delete", _sid))
                {
                    rt.wkey = "del|" + rt.wkey;
                    db.Update(rt);
                    db.SaveChanges();
                    errorMsg = "要查看的单据无效，系统已为您自动清理";
                }
                else
                {
                    errorMsg = "要查看的单据无效";
                }
                return View("~/Views/app/ticket.cshtml");
            }
            // A paytime of 0 means unpaid, so the caller is sent to the payment page rather than
            // shown a receipt.
            if (pay.paytime == 0)
            {
                return Redirect("/pay?id=" + pay.id);
            }
            // Taken before the delete branch because it both gates deletion and is passed to the
            // view.
            var IsSuper = Permission("Super", "");
            if (method == "delete")
            {
                if (!IsSuper)
                {
                    return Json(new q<string>("身份验证失败，请使用管理员账号删除"));
                }
                // The payment, the order and all its items are marked together and saved in one
                // SaveChanges. Rows that already carry the prefix are skipped, so it never
                // doubles. Nothing changes unless the order and at least one item exist.
                if (pay.from == "feeorder")
                {
                    var order = db.FeeOrder.Where(a => a.wkey == pay.wkey && a.id == pay.fromid).FirstOrDefault();
                    var details = db.FeeOrderDetail.Where(a => a.wkey == pay.wkey && a.feeorder == pay.fromid).ToList();
                    if (order != null && details.Count > 0)
                    {
                        if (!pay.wkey.StartsWith("del"))
                        {
                            pay.wkey = "del|" + pay.wkey;
                            db.Update(pay);
                        }
                        if (!order.wkey.StartsWith("del"))
                        {
                            order.wkey = "del|" + order.wkey;
                            db.Update(order);
                        }
                        foreach (Models.FeeOrderDetail detail in details)
                        {
                            if (!detail.wkey.StartsWith("del"))
                            {
                                detail.wkey = "del|" + detail.wkey;
                                db.Update(detail);
                            }
                        }
                        db.SaveChanges();
                        return Json(new d<bool>(true));
                    }
                    return Json(new q<string>("删除失败，请确认要删除的数据是否完整"));
                }
                // Prepaid payments are removed outright together with their RetainerFee row, not
                // marked.
                if (pay.from == "retainer")
                {
                    var retainer = db.RetainerFee.Where(a => a.wkey == pay.wkey && a.id == pay.fromid).FirstOrDefault();
                    if (retainer != null)
                    {
                        db.Remove(pay);
                        db.Remove(retainer);
                        db.SaveChanges();
                        return Json(new d<bool>(true));
                    }
                    return Json(new q<string>("删除失败，要删除的数据无效"));
                }
                // For any other from value, delete changes nothing and just renders the view.
                return View("~/Views/app/ticket.cshtml");
            }

            DateTime paytime = DateTools.Convert(pay.paytime);
            var organ = Wlniao.i.Organ.GetFullName(icommon, pay.organ);
            var payee = pay.payee.Length < 15 ? "" : Wlniao.i.Account.GetName(icommon, pay.payee);
            var studentName = "";
            var htmllist = "";
            var index = 0;
            double amount = 0;
            // Items are listed by count, largest first, then by feescale.
            if (pay.from == "feeorder")
            {
                var order = db.FeeOrder.Where(a => a.wkey == pay.wkey && a.id == pay.fromid).FirstOrDefault();
                if (order != null)
                {
                    Models.Student student = db.Student.Where(a => a.wkey == order.wkey && a.id == order.student).FirstOrDefault();
                    studentName = student?.name;
                    foreach (Models.FeeOrderDetail item in db.FeeOrderDetail.Where(a => a.wkey == pay.wkey && a.feeorder == pay.fromid).OrderByDescending(a => a.count).ThenBy(a => a.feescale))
                    {
                        var time = "";
                        // A date appears only when both strings are ten characters long. Equal
                        // dates show once, and different ones show as a range joined by 至.
                        if (item.begintime.Length == 10 && item.endtime.Length == 10)
                        {
                            if (item.begintime == item.endtime)
                            {
                                time = item.begintime;
                            }
                            else
                            {
                                time = item.begintime + " 至 " + item.endtime;
                            }
                        }
                        index++;
                        htmllist += "<tr>";
                        htmllist += "  <td style=\"border:" + bd + ";border-top:none\">" + index + "</td>";
                        htmllist += "  <td style=\"border:" + bd + ";border-top:none;border-left:none\">" + item.feescalename + "</td>";
                        htmllist += "  <td style=\"border:" + bd + ";border-top:none;border-left:none\">" + time + "</td>";
                        // The unit price shown is after discount: amount 200, discount 40 and
                        // count 2 give 80.00. The count trims only ".00", so 2 shows as "2" but
                        // 1.5 as "1.50".
                        htmllist += "  <td style=\"border:" + bd + ";border-top:none;border-left:none\">" + ((item.amount - item.discount) / item.count).ToString("F2") + "</td>";
                        htmllist += "  <td style=\"border:" + bd + ";border-top:none;border-left:none\">" + item.count.ToString("F2").Replace(".00", "") + "</td>";
                        htmllist += "  <td style=\"border:" + bd + ";border-top:none;border-left:none\">" + (item.amount - item.discount).ToString("F2") + "</td>";
                        htmllist += "  <td style=\"border:" + bd + ";border-top:none;border-left:none\"></td>";
                        htmllist += "</tr>";
                        // The payable sums are added up so the total can be checked against
                        // pay.amount below.
                        amount += item.amount - item.discount;
                    }
                }
                else
                {
                    errorMsg = "缴费清单加载失败";
                }
            }
            else if (pay.from == "retainer")
            {
                var retainer = db.RetainerFee.Where(a => a.wkey == pay.wkey && a.id == pay.fromid).FirstOrDefault();
                if (retainer != null)
                {
                    // A prepaid payment fills one row labelled by its type. The amount cell shows
                    // pay.amount, while the checked total adds retainer.amount.
                    index++;
                    studentName = db.Student.Where(a => a.wkey == _wkey && a.id == retainer.student).Select(a => a.name).FirstOrDefault();
                    htmllist += "<tr>";
                    htmllist += "  <td style=\"border:" + bd + ";border-top:none\">" + index + "</td>";
                    if (retainer.type == 0)
                    {
                        htmllist += "  <td style=\"border:" + bd + ";border-top:none;border-left:none\">费用抵扣</td>";
                    }
                    else if (retainer.type == 1)
                    {
                        htmllist += "  <td style=\"border:" + bd + ";border-top:none;border-left:none\">预缴费用</td>";
                    }
                    else if (retainer.type == 2)
                    {
                        htmllist += "  <td style=\"border:" + bd + ";border-top:none;border-left:none\">预缴定金</td>";
                    }
                    else if (retainer.type == 3)
                    {
                        htmllist += "  <td style=\"border:" + bd + ";border-top:none;border-left:none\">退费入账</td>";
                    }
                    else if (retainer.type == 4)
                    {
                        htmllist += "  <td style=\"border:" + bd + ";border-top:none;border-left:none\">退款提现</td>";
                    }
                    else
                    {
                        htmllist += "  <td style=\"border:" + bd + ";border-top:none;border-left:none\">其他</td>";
                    }
                    htmllist += "<td style=\"border:" + bd + ";border-top:none;border-left:none\"></td>";
                    htmllist += "<td style=\"border:" + bd + ";border-top:none;border-left:none\"></td>";
                    htmllist += "<td style=\"border:" + bd + ";border-top:none;border-left:none\"></td>";
                    htmllist += "<td style=\"border:" + bd + ";border-top:none;border-left:none\">" + pay.amount.ToString("F2") + "</td>";
                    htmllist += "<td style=\"border:" + bd + ";border-top:none;border-left:none\"></td>";
                    htmllist += "</tr>";
                    amount += retainer.amount;
                }
                else
                {
                    errorMsg = "预缴费用信息加载失败";
                }
            }
            // Pads the table to at least four numbered rows: one item adds empty rows 2 to 4, and
            // five items add none.
            while (index < 4)
            {
                index++;
                htmllist += "<tr><td style=\"border:" + bd + ";border-top:none\">" + index + "</td>";
                htmllist += "<td style=\"border:" + bd + ";border-top:none;border-left:none\"></td>";
                htmllist += "<td style=\"border:" + bd + ";border-top:none;border-left:none\"></td>";
                htmllist += "<td style=\"border:" + bd + ";border-top:none;border-left:none\"></td>";
                htmllist += "<td style=\"border:" + bd + ";border-top:none;border-left:none\"></td>";
                htmllist += "<td style=\"border:" + bd + ";border-top:none;border-left:none\"></td>";
                htmllist += "<td style=\"border:" + bd + ";border-top:none;border-left:none\"></td></tr>";
            }
            var totalprice = amount.ToString("F2");
            // The receipt is filled in only when the organ and student names were found and the
            // summed total matches pay.amount to two decimals. Otherwise only errorMsg is set. A
            // from value other than feeorder or retainer leaves the student name empty and so
            // always fails here.
            if (string.IsNullOrEmpty(organ) || string.IsNullOrEmpty(studentName) || totalprice != pay.amount.ToString("F2"))
            {
                errorMsg = "单据生成失败，请稍后再试";
            }
            else
            {
                this.ViewBag.IsSuper = IsSuper;
                this.ViewBag.Border = bd;
                this.ViewBag.HtmlList = htmllist;
                this.ViewBag.OrganName = organ;
                this.ViewBag.StudentName = studentName;
                this.ViewBag.Id = pay.id;
                this.ViewBag.PayId = pay.payid;
                this.ViewBag.PayOrder = string.IsNullOrEmpty(pay.payorder) ? "无" : pay.payorder;
                this.ViewBag.AccountName = string.IsNullOrEmpty(payee) ? "无" : payee;
                this.ViewBag.Year = paytime.Year.ToString();
                this.ViewBag.Month = paytime.Month.ToString();
                this.ViewBag.Day = paytime.Day.ToString();
                this.ViewBag.TotalPrice = totalprice;
                switch (pay.payway)
                {
                    case 1: this.ViewBag.PayWay = "现金"; break;
                    case 2: this.ViewBag.PayWay = "刷卡"; break;
                    case 3: this.ViewBag.PayWay = "微信支付"; break;
                    case 4: this.ViewBag.PayWay = "支付"; break;
                    case 5: this.ViewBag.PayWay = "转账代扣"; break;
                    case 6: this.ViewBag.PayWay = "预缴抵扣"; break;
                    case 7: this.ViewBag.PayWay = "其他"; break;
                    default: this.ViewBag.PayWay = ""; break;
                }
                // The total is turned into currency words. The integer part is followed by 元, then
                // 整 when the cents are 00. A zero 角 digit gives 零 and then 分, with 零 only after a
                // 元 part. Otherwise the 角 digit is written, plus the 分 digit when it is not 0.
                // "105.50" gives the 105 words, 元 and 5角. "0.05" gives just 5分, and "12.00" ends
                // in 元整.
                var totallist = totalprice.SplitBy(".");
                var chntotalprice = "";
                if (totallist[0] != "0")
                {
                    chntotalprice = StringUtil.ConvertToCHNNumber(Wlniao.Convert.ToInt(totallist[0]), false) + "元";
                }
                if (totallist[1] == "00")
                {
                    chntotalprice += "整";
                }
                else if (totallist[1][0] == '0')
                {
                    if (chntotalprice.Length > 0)
                    {
                        chntotalprice += "零";
                    }
                    chntotalprice += StringUtil.ConvertToCHNNumber(Wlniao.Convert.ToInt(totallist[1]), false) + "分";
                }
                else
                {
                    // Subtracting '0' from a digit character yields its integer value, for example
                    // '5' gives 5.
                    chntotalprice += StringUtil.ConvertToCHNNumber(totallist[1][0] - '0', false) + "角";
                    if (totallist[1][1] != '0')
                    {
                        chntotalprice += StringUtil.ConvertToCHNNumber(totallist[1][1] - '0', false) + "分";
                    }
                }
                this.ViewBag.CHNTotalPrice = chntotalprice;
            }
            // Every path that neither redirects nor returns JSON ends here, with errorMsg set or
            // the ViewBag filled.
            return View("~/Views/app/ticket.cshtml");
        }
    }
}
