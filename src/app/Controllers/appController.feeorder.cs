/*
 * Serves the fee order list page and its JSON actions, with the request's method value choosing
 * the branch. "pager" returns one page of orders under the current wkey, filtered by pay state,
 * student, organ and class, and optionally by student name. "del" deletes an unpaid order together
 * with its unpaid Pay record and its FeeOrderDetail rows. "wxpush" sends an unpaid order through
 * row.WxPush. Any other method renders the charge view when Permission accepts the listed codes,
 * and returns NoPermission otherwise.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Wlniao;
using Wlniao.Data;
using Wlniao.Log;
using Wlniao.Text;
using Wlniao.Business;
using Wlniao.XCore;
using Wlniao.Security;

namespace App.Controllers
{
    public partial class appController : Wlniao.i.iController
    {
        /// <summary>
        /// 缴费单
        /// </summary>
        public IActionResult feeorder()
        {
            if (method == "pager")
            {
                var _key = GetRequest("key", "");
                var _organ = GetRequest("organ", "");
                var _classes = GetRequest("classes", "");
                var _student = GetRequest("student", "");
                var _ispay = GetRequestInt("ispay");
                var pager = new Pager<Object>
                {
                    page = GetRequestInt("page"),
                    size = GetRequestInt("rows")
                };
                // At least one of student, classes or organ must be given; otherwise the pager
                // goes back with no rows and only a message.
                if (string.IsNullOrEmpty(_student) && string.IsNullOrEmpty(_classes) && string.IsNullOrEmpty(_organ))
                {
                    pager.message = "请先选择要管理的班级或学员";
                }
                else
                {
                    try
                    {
                        // Every query starts from the current wkey, and each non-empty filter is
                        // joined to it with And; a negative ispay leaves the pay state unfiltered.
                        Expression<Func<Models.FeeOrder, bool>> where = c => c.wkey == _wkey;
                        if (_ispay >= 0)
                        {
                            where = where.And(c => c.ispay == _ispay);
                        }
                        if (!string.IsNullOrEmpty(_student))
                        {
                            where = where.And(c => c.student == _student);
                        }
                        if (!string.IsNullOrEmpty(_organ))
                        {
                            where = where.And(c => c.organ == _organ);
                        }
                        if (!string.IsNullOrEmpty(_classes))
                        {
                            where = where.And(c => c.classes == _classes);
                        }
                        IQueryable<Models.FeeOrder> query;
                        if (string.IsNullOrEmpty(_key))
                        {
                            query = db.FeeOrder.Where(where);
                        }
                        else
                        {
                            // With a key, orders are joined to Student and kept only when the
                            // student has state below 2, del of 0 and a name containing the key.
                            // Orders whose student row is missing drop out.
                            query = from e in db.FeeOrder.Where(@where)
                                    join s in db.Student on e.student equals s.id
                                    where s.state < 2 && s.del == 0 && s.name.Contains(_key)
                                    select e;
                        }
                        // The total is counted before paging, so it covers every matching order
                        // and not just this page.
                        pager.total = query.Count(where);
                        pager.rows = new List<Object>();
                        // Unpaid orders (ispay 0) come first, and the newest orders lead within
                        // each group. Skip uses (index - 1) × size, so page 3 with a size of 20
                        // skips 40 rows.
                        foreach (var row in query.OrderBy(c=>c.ispay).ThenByDescending(c => c.create).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList())
                        {
                            var student = db.Student.Where(a => a.wkey == row.wkey && a.id == row.student).FirstOrDefault();
                            // Monthly charges are summed only for paid orders that have the
                            // monthly flag; every other order gets 0.
                            var monthlySum = row.ispay > 0 && row.monthly > 0 ? db.FeeOrderMonthly.Where(a => a.wkey == _wkey && a.orderid == row.id).Sum(a => a.amount) : 0;
                            // need is fullprice minus discount, and refund is need minus the
                            // monthly sum. For example, fullprice 1000, discount 100 and charges
                            // of 300 give 600.00. Unpaid orders show these as empty, and paid
                            // orders without the monthly flag show "-".
                            pager.rows.Add(new
                            {
                                id = row.id,
                                student = row.student,
                                studentid = student == null ? "" : student.studentid,
                                name = student == null ? "" : student.name,
                                fullprice = row.fullprice.ToString("F2"),
                                discount = row.discount.ToString("F2"),
                                need = (row.fullprice - row.discount).ToString("F2"),
                                paid = row.ispay == 0 ? "" : row.paid.ToString("F2"),
                                monthly = row.ispay > 0 ? row.monthly > 0 ? monthlySum.ToString("F2") : "-" : "",
                                refund = row.ispay > 0 ? row.monthly > 0 ? (row.fullprice - row.discount - monthlySum).ToString("F2") : "-" : "",
                                paystate = row.ispay,
                                payway = row.payid,
                                remarks = row.remarks,
                                datetime = Wlniao.DateTools.FormatUnix(row.create, "yyyy-MM-dd"),
                                pushstate = row.pushstate
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged and returned in pager.message, so the caller still
                        // gets JSON.
                        Loger.Error(ex.Message);
                        pager.message = ex.Message;
                    }
                }
                return Json(pager);
            }
            else if (method == "del")
            {
                var id = GetRequest("id", "");
                // The order must exist under the current wkey and be unpaid, and the caller needs
                // the delete permission on the order's organ.
                var row = db.FeeOrder.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                if (row == null)
                {
                    return Json(new { message = "要删除的记录无效" });
                }
                if (row.ispay > 0)
                {
                    return Json(new { message = "禁止删除已缴费的记录" });
                }
                if (!PermissionOrgan(row.organ, "School_FeeOrder_Delete", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                // The Pay record created for this order is looked up by from "feeorder". If it has
                // a paytime the delete is refused; otherwise it is removed along with the order.
                var pay = db.Pay.Where(a=>a.wkey==_wkey && a.from == "feeorder" && a.fromid == row.id).FirstOrDefault();
                if(pay != null)
                {
                    if(pay.paytime > 0)
                    {
                        return Json(new { message = "禁止删除已缴费的记录" });
                    }
                    db.Remove(pay);
                }
                // The Pay record, the detail rows and the order are all committed by the single
                // SaveChanges below, and only a positive count counts as success.
                db.RemoveRange(db.FeeOrderDetail.Where(a => a.wkey == _wkey && a.feeorder == row.id));
                db.Remove(row);
                if (db.SaveChanges() > 0)
                {
                    return Json(new { success = true, message = "提交成功，记录已删除" });
                }
                return Json(new { message = "提交失败，记录未删除" });
            }
            else if (method == "wxpush")
            {
                var id = GetRequest("id", "");
                var row = db.FeeOrder.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                if (row == null)
                {
                    return Json(new { message = "要推送的记录无效" });
                }
                if (row.ispay > 0)
                {
                    return Json(new { message = "禁止推送已缴费的记录" });
                }
                // Only unpaid orders are pushed, and the push result's message is passed back when
                // it fails.
                var result = row.WxPush(icommon, db);
                if (result.success)
                {
                    return Json(new { success = true, message = "缴费单推送成功" });
                }
                return Json(new { message = result.message });
            }
            else if (Permission("School_Charge,School_FeeOrder,School_Retainer,School_Refund", ""))
            {
                var _student = GetRequest("student", "");
                // Without a student, the organ comes from the request. With a student, the organ
                // is cleared and the student must exist under the wkey and have a name.
                if (string.IsNullOrEmpty(_student))
                {
                    ViewBag.Organ = GetRequest("organ", "");
                }
                else
                {
                    ViewBag.Organ = "";
                    var student = db.Student.Where(a => a.wkey == _wkey && a.id == _student).FirstOrDefault();
                    if (student == null || student.name == null)
                    {
                        errorMsg = "所选学员无效";
                    }
                    else
                    {
                        ViewBag.Student = _student;
                        ViewBag.StudentName = student.name;
                        // Shows the name, followed by ":" and the studentid when one is set, for
                        // example "name:1001".
                        ViewBag.StudentShow = student.name + (student.studentid == null || string.IsNullOrEmpty(student.studentid) ? "" : ":" + student.studentid);
                    }
                }
                // The column label for studentid falls back to 学号 when no custom label exists.
                ViewBag.Label_studentid = icommon.GetLabel("studentid", "学号");
                return View("~/Views/charge/feeorder.cshtml");
            }
            return NoPermission(false);
        }
    }
}
