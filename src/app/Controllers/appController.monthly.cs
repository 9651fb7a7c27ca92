/*
 * Serves one paid fee order: the request's id selects the order, and the request's method value
 * picks a JSON action or, by default, the page view. The order is first checked to exist under the
 * current wkey, to have a student and to be paid. The JSON actions list charges with running
 * balances, add or replace one charge per fee item per month, delete a charge, toggle the order's
 * monthly flag, toggle a charge's lock, and list the order's fee items. A locked charge cannot be
 * replaced or deleted until it is unlocked. Every write is committed with a single SaveChanges,
 * and only a positive count is reported as success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Wlniao;
using Microsoft.EntityFrameworkCore;
using Models;

namespace App.Controllers
{
    public partial class appController : Wlniao.i.iController
    {
        /// <summary>
        /// Returns JSON for the data actions and otherwise renders the monthly view. The invalid
        /// and unpaid cases only set errorMsg and fall through to that same view.
        /// </summary>
        public IActionResult monthly()
        {
            var _id = GetRequest("id");
            var row = db.FeeOrder.Where(a => a.wkey == _wkey && a.id == _id).FirstOrDefault();
            // An order with an empty student is treated the same as a missing one.
            if (row == null || string.IsNullOrEmpty(row.student))
            {
                errorMsg = "您要操作的缴费单无效";
            }
            else if (row.ispay < 1)
            {
                errorMsg = "操作无效，缴费清单未支付";
            }
            else if (method == "list")
            {
                var list = new List<object>();
                var monthlys = db.FeeOrderMonthly.Where(a => a.wkey == _wkey && a.orderid == _id).OrderBy(a => a.year).ThenBy(a => a.month).ThenBy(a => a.create).ToList();
                var details = db.FeeOrderDetail.Where(a => a.wkey == _wkey && a.feeorder == _id).Select(a => new { a.id, a.feescale, a.feescalename, a.amount, a.discount }).ToList();
                var balances = new Dictionary<string, double>();
                // Maps each fee item id to its net amount (amount minus discount), which is then
                // used as a per-item remaining balance while the charges are walked.
                foreach (var detail in details) { balances.Add(detail.id, detail.amount - detail.discount); }
                var total = details.Sum(a => a.amount - a.discount);
                var termName = string.IsNullOrEmpty(row.term) ? "" : db.Term.Where(a => a.wkey == _wkey && a.id == row.term).Select(a => a.name).FirstOrDefault();
                // The first row is a summary whose amount is the order's net total; the charge
                // rows that follow show the balance left after each one.
                list.Add(new { id = "", year = 0, month = 0, ym = string.IsNullOrEmpty(termName) ? "-" : termName, feescalename = "总缴费", feedetailid = "", price = "", sum = "", amount = total.ToString("F2"), islock = 0, create = DateTools.FormatUnix(row.create, "yyyy-MM-dd") });
                foreach (var m in monthlys)
                {
                    // Running balance: with a total of 1000 and charges of 200 then 300, the rows
                    // show 800.00 and then 500.00.
                    total -= m.amount;
                    var scaleName = details.Where(a => a.feescale == m.feescale).Select(a => a.feescalename).FirstOrDefault();
                    // feedetailid shows the item's remaining amount before this charge, because
                    // balances is reduced only after the row is added. For an item of 600 with a 200
                    // charge, the row shows 600.00 and the next charge on that item sees 400.
                    // Charges whose item is gone show "-".
                    list.Add(new { id = m.id, year = m.year, month = m.month, ym = m.year + "-" + m.month.ToString().PadLeft(2, '0'), feescalename = scaleName, feedetailid = (balances.ContainsKey(m.detailid) ? balances[m.detailid].ToString("F2") : "-"), price = m.price.ToString("F2") + "×" + m.count.ToString("F2"), sum = m.amount.ToString("F2"), amount = total.ToString("F2"), islock = m.islock, create = DateTools.FormatUnix(m.create, "yyyy-MM-dd") });
                    if (balances.ContainsKey(m.detailid)) { balances[m.detailid] = balances[m.detailid] - m.amount; }
                }
                return Json(list);
            }
            else if (method == "append")
            {
                var yearmonth = GetRequest("yearmonth");
                var detailid = GetRequest("detail");
                var scalecount = 0.0;
                var scaleamount = 0.0;
                // yearmonth must be "yyyy-MM", so the year is read from characters 0–3 and the
                // month from characters 5–6.
                if (string.IsNullOrEmpty(yearmonth) || yearmonth.Length != 7) { return Json(new { msg = "请先选择要扣费的月份" }); }
                if (string.IsNullOrEmpty(detailid)) { return Json(new { msg = "请先选择要扣费的项目" }); }
                if (!double.TryParse(GetRequest("scalecount"), out scalecount) || scalecount <= 0) { return Json(new { msg = "您填写的扣费数量无效" }); }
                if (!double.TryParse(GetRequest("scaleamount"), out scaleamount) || scaleamount <= 0) { return Json(new { msg = "您填写的扣费金额无效" }); }
                var _year = Wlniao.Convert.ToInt(yearmonth.Substring(0, 4));
                var _month = Wlniao.Convert.ToInt(yearmonth.Substring(5, 2));
                if (_year < 2000 || _year > 3000 || _month < 1 || _month > 12) { return Json(new { msg = "您选择的扣费月份无效" }); }
                var detail = db.FeeOrderDetail.Where(a => a.wkey == _wkey && a.feeorder == row.id && a.id == detailid).FirstOrDefault();
                if (detail == null) { return Json(new { msg = "您选择的缴费记录无效" }); }
                // The current month is left out of both sums, so saving the same month again
                // replaces its charge instead of adding to it.
                var oldcount = db.FeeOrderMonthly.Where(a => a.wkey == _wkey && a.orderid == row.id && a.detailid == detailid && (a.year != _year || a.month != _month)).Sum(a => a.count);
                var oldamount = db.FeeOrderMonthly.Where(a => a.wkey == _wkey && a.orderid == row.id && a.detailid == detailid && (a.year != _year || a.month != _month)).Sum(a => a.amount);
                // Example: the item count is 10 and other months use 7, so asking for 4 gives 11
                // and is rejected with a limit of 3.00. This check also rejects any item whose
                // count is zero or less, because scalecount is positive, so the price division
                // below always has a positive divisor.
                if (detail.count < oldcount + scalecount) { return Json(new { msg = "您填写的扣费数量过大，可扣上限为：" + (detail.count - oldcount).ToString("F2") }); }
                // Both sides are rounded to cents so that tiny double errors cannot reject an
                // exact full charge.
                if (Math.Round((detail.amount - detail.discount), 2) < Math.Round(oldamount + scaleamount, 2)) { return Json(new { msg = "您填写的扣费金额过大，可扣上限为：" + (detail.amount - detail.discount - oldamount).ToString("F2") + "元" }); }
                // The period is checked only when both dates have 10 characters ("yyyy-MM-dd").
                // Their first 7 characters compare against yearmonth as zero-padded strings, so
                // the check is inclusive at both ends.
                if (detail.begintime.Length == 10 && detail.endtime.Length == 10)
                {
                    if (yearmonth.CompareTo(detail.begintime.Substring(0, 7)) < 0 || yearmonth.CompareTo(detail.endtime.Substring(0, 7)) > 0)
                    {
                        return Json(new { msg = "当前项目缴费期间为：" + detail.begintime + "至" + detail.endtime + "，扣费月份必须在此之间" });
                    }
                }
                var entry = db.FeeOrderMonthly.Where(a => a.wkey == _wkey && a.orderid == row.id && a.detailid == detailid && a.year == _year && a.month == _month).FirstOrDefault();
                if (entry == null)
                {
                    entry = new FeeOrderMonthly { id = MyContext.NewId(), wkey = _wkey, orderid = row.id, detailid = detailid, year = _year, month = _month, create = DateTools.GetUnix() };
                    // The unit price is always recomputed from the item as net amount divided by
                    // count; it does not come from the request.
                    entry.price = (detail.amount - detail.discount) / detail.count;
                    entry.count = scalecount;
                    entry.amount = scaleamount;
                    entry.feescale = detail.feescale;
                    entry.sid = _sid;
                    db.Add<FeeOrderMonthly>(entry);
                }
                else
                {
                    // A locked charge for this month blocks the update; it has to be unlocked
                    // through the lock action first.
                    if (entry.islock > 0) { return Json(new { msg = "此项目本月已有扣费记录，请先解锁后再修改" }); }
                    entry.price = (detail.amount - detail.discount) / detail.count;
                    entry.count = scalecount;
                    entry.amount = scaleamount;
                    entry.feescale = detail.feescale;
                    entry.sid = _sid;
                    db.Update<FeeOrderMonthly>(entry);
                }
                // Marks the order as having monthly charges, and is saved in the same SaveChanges
                // as the charge.
                if (row.monthly < 1)
                {
                    row.monthly = 1;
                    db.Update<FeeOrder>(row);
                }
                // SaveChanges returns the number of rows written; zero is reported as a failure.
                if (db.SaveChanges() > 0)
                {
                    return Json(new { result = true, msg = "操作成功，扣费记录已保存" });
                }
                else
                {
                    return Json(new { msg = "操作失败，扣费记录未保存" });
                }
            }
            else if (method == "remove")
            {
                var rowid = GetRequest("rowid");
                // row.wkey equals _wkey because the order was loaded with that filter, and orderid
                // keeps the lookup inside this order.
                var entry = db.FeeOrderMonthly.Where(a => a.wkey == row.wkey && a.orderid == row.id && a.id == rowid).FirstOrDefault();
                if (entry == null)
                {
                    return Json(new { msg = "操作失败，要删除的记录无效" });
                }
                else if (entry.islock > 0)
                {
                    // Locked charges cannot be deleted.
                    return Json(new { msg = "操作失败，禁止已审核的记录" });
                }
                else
                {
                    db.Remove(entry);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { result = true, msg = "操作成功，记录已删除" });
                    }
                    else
                    {
                        return Json(new { msg = "操作失败，记录未删除" });
                    }
                }
            }
            else if (method == "monthly")
            {
                // Toggles the flag: any positive value becomes 0 and anything else becomes 1.
                if (row.monthly > 0) { row.monthly = 0; } else { row.monthly = 1; }
                db.Update<FeeOrder>(row);
                if (db.SaveChanges() > 0)
                {
                    return Json(new { result = true, msg = "操作成功，结果已保存" });
                }
                else
                {
                    return Json(new { msg = "操作失败，结果未保存" });
                }
            }
            else if (method == "lock")
            {
                var rowid = GetRequest("rowid");
                var entry = db.FeeOrderMonthly.Where(a => a.wkey == row.wkey && a.orderid == row.id && a.id == rowid).FirstOrDefault();
                if (entry == null)
                {
                    return Json(new { msg = "操作失败，要操作的记录无效" });
                }
                else
                {
                    // Toggles the lock: 1 means locked, which blocks removal and same-month
                    // replacement; 0 allows both again.
                    if (entry.islock > 0) { entry.islock = 0; } else { entry.islock = 1; }
                    db.Update(entry);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { result = true, msg = "操作成功，结果已保存" });
                    }
                    else
                    {
                        return Json(new { msg = "操作失败，结果未保存" });
                    }
                }
            }
            else if (method == "details")
            {
                var list = new List<object>();
                foreach (var detail in db.FeeOrderDetail.Where(a => a.wkey == _wkey && a.feeorder == _id).ToList())
                {
                    // Amounts are net of discount, price is the net amount divided by count, and
                    // rate is always "1.00".
                    list.Add(new { id = detail.id, feeorder = detail.feeorder, feescale = detail.feescale, feescalename = detail.feescalename, amount = (detail.amount - detail.discount).ToString("F2"), price = ((detail.amount - detail.discount) / detail.count).ToString("F2"), count = detail.count.ToString("F2"), rate = "1.00" });
                }
                return Json(list);
            }
            else
            {
                // Default action: loads the student for the page header and the order fields the
                // view needs.
                var student = db.Student.Where(a => a.wkey == row.wkey && a.id == row.student).FirstOrDefault();
                ViewBag.OrderId = row.id;
                ViewBag.Organ = row.organ;
                ViewBag.Monthly = row.monthly;
                ViewBag.Classes = row.classes;
                ViewBag.StudentId = student?.studentid;
                ViewBag.StudentName = student?.name;
                ViewBag.Label_StudentId = icommon.GetLabel("studentid", "学号");
                // Uses the current year and month as the page's default charge month.
                ViewBag.YearMonth = DateTools.Format("yyyy-MM");
            }
            return View("~/Views/charge/monthly.cshtml");
        }
    }
}
