/*
 * Handles one fee order per request: it looks up the order by its id within the current tenant key
 * and then branches on the request's method value. "confirm" records a manual, bank or
 * prepaid-balance payment. "check" polls the order's status. "wx_qrpay" starts a WeChat QR
 * payment, and any other value renders the payment page. An order that already has a paytime is
 * always redirected to its ticket before any branch runs.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Wlniao;
using Wlniao.i;
using Wlniao.Text;
using Wlniao.XCore;
using Microsoft.AspNetCore.Mvc;

namespace App.Controllers
{
    public partial class appController : iController
    {
        /// <summary>
        /// Errors with no JSON body are reported by setting errorMsg and returning empty content,
        /// so the caller must read errorMsg rather than the response text.
        /// </summary>
        public IActionResult pay()
        {
            var id = GetRequest("id", "");
            if (string.IsNullOrEmpty(id))
            {
                errorMsg = "未指定要支付的订单";
                return Content("");
            }
            // Filtering on _wkey as well as id keeps an id from another tenant from matching, so
            // such an id is treated as invalid.
            var row = db.Pay.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
            if (row == null)
            {
                errorMsg = "要支付的订单无效";
                return Content("");
            }
            // A nonzero paytime means the order is settled, so every method, including confirm,
            // ends here with a redirect to the ticket page.
            if (row.paytime > 0)
            {
                row.updateFrom(null);
                return Redirect("/ticket?id=" + row.id);
            }
            if (method == "confirm")
            {
                if (!Permission("School_Pay", ""))
                {
                    return NoPermission(false);
                }
                // paytime is tested again after PayCheck, so the recording branch below runs only
                // if the order is still unpaid at that point.
                row.PayCheck(icommon);
                if (row.paytime == 0)
                {
                    row.payway = GetRequestInt("payway");
                    if (row.payway > 0)
                    {
                        // paytime is set to now before any chosen date is read, so row.paytime
                        // acts as the reference time for the date checks below.
                        row.paytime = DateTools.GetUnix();
                        row.payee = _sid;
                        if (row.payway == (int)PaywayEnum.manual || row.payway == (int)PaywayEnum.retainer)
                        {
                            // The chosen date is fixed at 10:00 that day; if no date is sent, the
                            // payment keeps the current time.
                            var i_paytime = GetRequest("paytime", "");
                            if (!string.IsNullOrEmpty(i_paytime))
                            {
                                var sysday = DateTools.Format("yyyy-MM-dd");
                                var paytime = DateTools.Convert(i_paytime + " 10:00:00");
                                var unix = DateTools.GetUnix(paytime);
                                // A date later than now is rejected unless it is today; today at
                                // 10:00 can lie in the future, e.g. when confirming at 09:00, and
                                // it is still accepted.
                                if (unix > row.paytime && sysday!=i_paytime)
                                {
                                    return Json(new q<string>("您选择的日期无效，不能大于当前日期"));
                                }
                                // The lower bound is 31 days of seconds (2,678,400) before now, so
                                // back-entry is limited to roughly one month.
                                if (unix < (row.paytime - 3600 * 24 * 31))
                                {
                                    return Json(new q<string>("您选择的日期无效，只能补录一月内的记录"));
                                }
                                row.paytime = unix;
                            }
                        }
                        if (row.payway == (int)PaywayEnum.manual || row.payway == (int)PaywayEnum.manual_bank || row.payway == (int)PaywayEnum.bank)
                        {
                            row.payamount = Wlniao.Convert.ToDouble(GetRequest("payamount", ""));
                        }
                        else if (row.payway == (int)PaywayEnum.retainer)
                        {
                            var name = db.Student.Where(a => a.id == row.student && a.wkey == _wkey).Select(a => a.name).FirstOrDefault();
                            // The balance is the sum of every paid RetainerFee entry for the
                            // student, where deductions are stored as negative amounts.
                            var balance = db.RetainerFee.Where(a => a.student == row.student && a.ispay == 1 && a.wkey == _wkey).Sum(a => a.amount);
                            // Both sides are rounded to cents before comparing, so float noise
                            // such as 319.9999 against 320.00 does not cause a false rejection.
                            if (Math.Round(balance, 2) < Math.Round(row.amount, 2))
                            {
                                return Json(new q<string>("预缴余额不足，请先充值或使用其它支付方式"));
                            }
                            row.payamount = Math.Round(row.amount, 2);
                            // The deduction is written as a new negative ledger entry with the
                            // running balance after it, e.g. balance 500.00 and amount 320.50 give
                            // amount -320.50 and balance 179.50, linked to the order through
                            // payid.
                            db.Add(new Models.RetainerFee
                            {
                                id = Models.MyContext.NewId()
                                    , wkey = _wkey
                                    , organ = row.organ
                                    , student = row.student
                                    , type = 0
                                    , amount = Math.Round(0 - row.amount, 2)
                                    , balance = Math.Round(balance - row.amount, 2)
                                    , create = DateTools.GetUnix()
                                    , paytime = DateTools.GetUnix()
                                    , ispay = 1
                                    , payid = row.id
                                    , remarks = ""
                            });
                        }
                        // The order update and any ledger entry are saved in one SaveChanges call,
                        // so both are written together or the save reports nothing changed.
                        db.Update(row);
                        row.updateFrom(db);
                        if (db.SaveChanges() > 0)
                        {
                            return Json(new x<bool, string>(true, "支付成功"));
                        }
                        else
                        {
                            return Json(new q<string>("支付失败，请刷新页面查看"));
                        }
                    }
                    // Reached only when payway is missing or not positive.
                    errorMsg = "所选择的支付方式无效";
                    return Content("");
                }
                else
                {
                    // The order was found paid, presumably by PayCheck, so success is reported
                    // either way and the WeChat case gets its own message.
                    if (row.payway == (int)PaywayEnum.weixin)
                    {
                        return Json(new x<bool, string>(true, "此订单已使用微信支付"));
                    }
                    return Json(new x<bool, string>(true, "支付成功"));
                }

            }
            else if (method == "check")
            {
                // The current user is recorded as payee only if none is set yet.
                if (string.IsNullOrEmpty(row.payee))
                {
                    row.payee = _sid;
                }
                row.PayCheck(icommon);
                if (row.paytime > 0)
                {
                    return Json(new x<bool, string>(true, "订单支付成功，正在跳转至单据"));
                }
                else
                {
                    return Json(new x<bool, string>(false, "订单暂未支付，请稍后再查询"));
                }
            }
            else if (method == "wx_qrpay")
            {
                // Program.iAppUrl takes precedence; otherwise the app host is stripped of any
                // query string and trailing slash, so the callback path is appended cleanly.
                var rturl = Program.iAppUrl;
                if (string.IsNullOrEmpty(Program.iAppUrl))
                {
                    rturl = icommon.AppHost(iCommon.iApp);
                    if (rturl.IndexOf('?') > 0)
                    {
                        rturl = rturl.Substring(0, rturl.IndexOf('?'));
                    }
                    rturl = rturl.TrimEnd('/');
                }
                // The gateway gets row.payid as its reference and a default subject when remarks
                // is empty; the notify URL carries row.id.
                return Json(icommon.NewWxQrPay(row.payid, row.amount, string.IsNullOrEmpty(row.remarks) ? "幼儿园在线缴费" : row.remarks, rturl + "/wx_notice/" + row.id));
            }
            else
            {
                if (!Permission("School_Pay", ""))
                {
                    return NoPermission(false);
                }
                var username = Account.GetName(icommon, _sid);
                ViewBag.Id = row.id;
                ViewBag.Student = row.student.ToString();
                ViewBag.Amount = row.amount.ToString("F2");
                ViewBag.Paid = row.payamount.ToString("F2");
                // For an order whose from is "retainer", the prepaid option is turned off and the
                // balance is shown as 0.00 without querying the ledger.
                ViewBag.Retainer = row.from != "retainer";
                ViewBag.Balance = row.from == "retainer" ? "0.00" : db.RetainerFee.Where(a => a.student == row.student && a.ispay == 1 && a.wkey == _wkey).Sum(a => a.amount).ToString("F2");
                ViewBag.AccountName = string.IsNullOrEmpty(username) ? "无" : username;
                // Both payment-way switches default to enabled when the setting is absent.
                ViewBag.Payway1 = icommon.Setting("payway1", "true") == "true";
                ViewBag.Payway2 = icommon.Setting("payway2", "true") == "true";
                return View("~/Views/app/pay.cshtml");
            }
        }

    }
    /// <summary>
    /// 支付方式
    /// </summary>
    public enum PaywayEnum
    {
        /// <summary>
        /// 现金
        /// </summary>
        manual = 1,
        /// <summary>
        /// 刷卡
        /// </summary>
        manual_bank = 2,
        /// <summary>
        /// 微信支付
        /// </summary>
        weixin = 3,
        /// <summary>
        /// 转账
        /// </summary>
        bank = 5,
        /// <summary>
        /// 预缴抵扣
        /// </summary>
        retainer = 6
    }
}
