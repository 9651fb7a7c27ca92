/*
 * Handles refund requests across the whole tenant with the same state cycle as the per-school
 * refund action, but answers with anonymous JSON objects that include success = true only when an
 * action succeeds. "pager" lists every request under the current tenant key with no school needed
 * and adds each request's organ name, while sendto, reback, verify and delete move or remove
 * requests by the same state rules. "delsuper" lets a user with the Super right retire a request
 * at any state by prefixing its wkey with "del|", and for an approved request also retires the
 * prepaid ledger entry its approval created. Any other method renders the review page for users
 * with the School_Refund_VerifyAll right.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Wlniao;
using Wlniao.Log;
using Wlniao.Data;
using Models;

namespace App.Controllers
{

    public partial class appController : Wlniao.i.iController
    {
        public IActionResult refundall()
        {
            // No school or student filter is applied here, so the listing covers the whole tenant.
            if (method == "pager")
            {
                var key = GetRequest("key", "");
                var pager = new Wlniao.Data.Pager<object>
                {
                    page = GetRequestInt("page"),
                    size = GetRequestInt("rows")
                };
                try
                {
                    Expression<Func<Models.Refund, bool>> chk = c => c.wkey == _wkey;
                    // A key that exactly matches undeleted student names filters by their ids;
                    // otherwise the reasons text is searched for the key.
                    if (!string.IsNullOrEmpty(key))
                    {
                        var students = db.Student.Where(a => a.name == key && a.wkey == _wkey && a.del == 0).Select(a => a.id).ToArray();
                        if (students.Length > 0)
                        {
                            chk = chk.And(c => students.Contains(c.student));
                        }
                        else
                        {
                            chk = chk.And(c => c.reasons.Contains(key));
                        }
                    }
                    // The total is counted before paging; with page.index used as 1-based, page 1
                    // skips nothing.
                    pager.total = db.Refund.Where(chk).Count();
                    pager.rows = new List<object>();
                    foreach (var row in db.Refund.Where(chk).OrderByDescending(c => c.create).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList())
                    {
                        // Each row looks up its student and resolves its organ name through
                        // Organ.GetName, and a missing student gets a placeholder name.
                        var st = db.Student.Where(a => a.wkey == _wkey && a.id == row.student).FirstOrDefault();
                        pager.rows.Add(new
                        {
                            row.id,
                            organ = Wlniao.i.Organ.GetName(icommon, row.organ),
                            row.student,
                            studentname = st == null ? "失效学员" : st.name,
                            scale = row.feescale,
                            feescalename = row.feescalename,
                            row.price,
                            count = row.count.ToString("F2") == "0.00" ? "" : row.count.ToString("F2"),
                            amount = row.amount.ToString("F2"),
                            row.reasons,
                            row.payway,
                            row.state,
                            createtime = DateTools.FormatUnix(row.create, "yyyy年MM月dd日")
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and returned as the pager message instead of failing the
                    // request.
                    Loger.Error(ex.Message);
                    pager.message = ex.Message;
                }
                return Json(pager);
            }
            else if (method == "sendto")
            {
                var id = GetRequest("id", "");
                var model = db.Refund.Where(a => a.id == id && a.wkey == _wkey).FirstOrDefault();
                // Only requests at state 0 or 1 can be submitted; state 2 and 3 are refused.
                if (model == null || model.state > 1)
                {
                    return Json(new { message = "要送审的记录无效" });
                }
                if (PermissionOrgan(model.organ, "School_Refund_Editor", _sid))
                {
                    model.state = 2;
                    db.Update(model);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { success = true, message = "送审成功，请等候相关人员审核" });
                    }
                    return Json(new { message = "提交失败，记录未送审" });
                }
                else
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
            }
            else if (method == "reback")
            {
                var id = GetRequest("id", "");
                var model = db.Refund.Where(a => a.id == id && a.wkey == _wkey).FirstOrDefault();
                // Rejecting and approving both require state 2 and the verify right for the
                // request's organ.
                if (model == null || model.state != 2)
                {
                    return Json(new { message = "要驳回的记录无效" });
                }
                if (PermissionOrgan(model.organ, "School_Refund_Verify", _sid))
                {
                    // State 1 lets the request be submitted again or deleted.
                    model.state = 1;
                    db.Update(model);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { success = true, message = "退费申请驳回成功" });
                    }
                    return Json(new { message = "驳回失败，请稍后在重新操作" });
                }
                else
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
            }
            else if (method == "verify")
            {
                var id = GetRequest("id", "");
                var model = db.Refund.Where(a => a.id == id && a.wkey == _wkey).FirstOrDefault();
                if (model == null || model.state != 2)
                {
                    return Json(new { message = "要审核的记录无效" });
                }
                if (PermissionOrgan(model.organ, "School_Refund_Verify", _sid))
                {
                    model.state = 3;
                    model.verifysid = _sid;
                    model.verify = DateTools.GetUnix();
                    // Only payway 0 credits the refund to the student's prepaid ledger.
                    if (model.payway == 0)
                    {
                        // The initializer's ispay 0 and paytime 0 are overwritten below, so the
                        // saved entry is paid and both create and paytime hold the verification
                        // time.
                        var fee = new RetainerFee { id = MyContext.NewId(), wkey = _wkey, organ = model.organ, student = model.student, create = model.verify, paytime = 0, ispay = 0, payid = "" };
                        fee.type = 3;
                        fee.ispay = 1;
                        fee.amount = Math.Round(model.amount, 2);
                        // The balance is the sum of the student's paid entries plus this refund,
                        // e.g. 250.00 and 40.00 give 290.00; the unsaved new entry is not in the
                        // sum anyway.
                        fee.balance = Math.Round(db.RetainerFee.Where(a => a.wkey == fee.wkey && a.student == fee.student && a.ispay == 1 && a.id != fee.id).Sum(a => a.amount) + fee.amount, 2);
                        fee.paytime = model.verify;
                        fee.purpose = "退费";
                        fee.remarks = model.reasons;
                        // source holds the refund id, which delsuper uses to find this entry
                        // again.
                        fee.source = model.id;
                        db.Add(fee);
                    }
                    // The request update and any ledger entry are saved together in one
                    // SaveChanges call.
                    db.Update(model);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { success = true, message = "退费申请审核成功" });
                    }
                    return Json(new { message = "审核失败，请稍后在重新操作" });
                }
                else
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
            }
            else if (method == "delete")
            {
                var id = GetRequest("id", "");
                var model = db.Refund.Where(a => a.id == id && a.wkey == _wkey).FirstOrDefault();
                if (model == null)
                {
                    return Json(new { message = "要删除的记录无效" });
                }
                else if (model.state > 1)
                {
                    return Json(new { message = "禁止删除已送审的记录" });
                }
                if (PermissionOrgan(model.organ, "School_Refund_Delete", _sid))
                {
                    db.Remove(model);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { success = true, message = "提交成功，记录已删除" });
                    }
                    return Json(new { message = "提交失败，记录未删除" });
                }
                else
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
            }
            else if (method == "delsuper")
            {
                var id = GetRequest("id", "");
                var model = db.Refund.Where(a => a.id == id && a.wkey == _wkey).FirstOrDefault();
                if (model == null)
                {
                    return Json(new { message = "要删除的记录无效" });
                }
                // Only the Super right is checked, and no state limit applies.
                if (Permission("Super"))
                {
                    // Only an approved request (state 3) can have a ledger entry from verification
                    // to retire.
                    if (model.state == 3)
                    {
                        //消费记录修改为作废状态
                        var fee = db.RetainerFee.Where(a => a.source == model.id && a.wkey == model.wkey && a.type == 3).FirstOrDefault();
                        if (fee == null)
                        {
                            // When no entry links to the request by source, the newest type-3
                            // entry of the same student with the same amount to the cent and an
                            // empty source is taken instead.
                            fee = db.RetainerFee.Where(a => a.wkey == model.wkey && a.type == 3 && a.student == model.student && Math.Round(a.amount, 2) == Math.Round(model.amount, 2) && string.IsNullOrEmpty(a.source)).OrderByDescending(a => a.create).FirstOrDefault();
                        }
                        // Retiring prefixes wkey, e.g. "k1" becomes "del|k1", so filters on wkey
                        // == _wkey, including the balance sums, no longer see the entry; the
                        // StartsWith test keeps the prefix from being added twice.
                        if (fee != null && !fee.wkey.StartsWith("del"))
                        {
                            fee.wkey = "del|" + fee.wkey;
                            db.Update(fee);
                        }
                    }
                    if (!model.wkey.StartsWith("del"))
                    {
                        // The request is retired the same way, so later lookups by id under _wkey,
                        // including this branch's own, no longer find it.
                        model.wkey = "del|" + model.wkey;
                        db.Update(model);
                    }
                    // If neither record needed a change, SaveChanges returns 0 and failure is
                    // reported.
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { success = true, message = "提交成功，记录已删除" });
                    }
                    return Json(new { message = "提交失败，记录未删除" });
                }
                else
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
            }
            // IsSuper holds whether the user has the Super right, which delsuper requires; the
            // student and organ presets follow the same rules as the refund page.
            if (Permission("School_Refund_VerifyAll"))
            {
                var _student = GetRequest("student", "");
                //退费管理审核权限
                var student = db.Student.Where(a => a.wkey == _wkey && a.id == _student).FirstOrDefault();
                ViewBag.Organ = student == null ? GetRequest("organ", "") : student.organ;
                ViewBag.Student = student == null ? "" : _student;
                ViewBag.StudentName = student == null ? "" : student.name;
                ViewBag.StudentShow = student == null ? "" : (student.name + (string.IsNullOrEmpty(student.studentid) ? "" : ":" + student.studentid));
                ViewBag.IsSuper = Permission("Super");
                return View("~/Views/charge/refundall.cshtml");
            }
            return NoPermission();
        }
    }
}
