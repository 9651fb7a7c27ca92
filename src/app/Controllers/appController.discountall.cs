/*
 * Serves one discount-management action whose behaviour is picked by the request's method value:
 * "pager" returns a page of discount records as JSON, "stop" and "open" switch the DiscountVerify
 * setting, and "sendto", "reback", "verify", "delete" and "deleteverify" change or remove a single
 * record. Single records are looked up by id together with _wkey, so each operation only reaches
 * rows under the current key. The state field works as a workflow: sendto moves a record from
 * state 1 or below to 2 when DiscountVerify is "true", or straight to 3 otherwise, reback returns
 * 2 to 1 and verify moves 2 to 3. When no method matches, the page view is rendered for callers
 * holding School_Discount_VerifyAll.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Wlniao;
using Wlniao.Log;
using Wlniao.Text;
using Wlniao.Data;
using Wlniao.Xml;
using Models;
namespace App.Controllers
{
    public partial class appController
    {
        /// <summary>
        /// Each method branch returns its own JSON result; only when none matches does control
        /// reach the permission check and the view at the end.
        /// </summary>
        public IActionResult discountall()
        {
            if (method == "pager")
            {
                string key = GetRequest("key", "");
                var pager = new Wlniao.Data.Pager<object>();
                {
                    pager.page = GetRequestInt("page");
                    pager.size = GetRequestInt("rows");
                }
                try
                {
                    // The _wkey filter is always applied, and the keyword filter is combined onto
                    // it only when a key was sent, matching either the student name or the reasons
                    // text.
                    Expression<Func<Discount, bool>> predicate = c => c.wkey == _wkey;
                    if (!string.IsNullOrEmpty(key))
                    {
                        predicate = predicate.And(c => c.studentname.Contains(key) || c.reasons.Contains(key));
                    }
                    // Counting with the same predicate before paging makes total cover every
                    // matching record, not just the rows of this page.
                    pager.total = db.Discount.Count(predicate);
                    // Rows are newest first by create; with index 3 and size 20 the query skips 40
                    // rows and takes the next 20.
                    List<Discount> discounts = db.Discount.Where(predicate).OrderByDescending(c => c.create).
                        Skip((pager.index - 1) * pager.size).Take(pager.size).ToList();
                    // Only the fee scales used by this page are loaded, in one query, rather than
                    // one lookup per row.
                    string[] ids = discounts.Select(a => a.feescale).Distinct().ToArray();
                    List<FeeScale> feescales = db.FeeScale.Where(c => c.wkey == _wkey && ids.Contains(c.id)).ToList();
                    foreach (Discount row in discounts)
                    {
                        // A mode other than 0, 1 or 2 leaves both mode and quota as empty strings.
                        string mode = "", quota = "";
                        if (row.mode == 0)
                        {
                            mode = "打折";
                            // For mode 0 quotiety is a rate, so 0.85 becomes 8.5 with one decimal,
                            // then the 折 suffix.
                            quota = (row.quotiety * 10).ToString("F1") + "折";
                        }
                        else if (row.mode == 1)
                        {
                            mode = "优惠价";
                            // Modes 1 and 2 show quotiety as an amount with two decimals, so 120
                            // becomes "120.00元".
                            quota = (row.quotiety).ToString("F2") + "元";
                        }
                        else if (row.mode == 2)
                        {
                            mode = "减免";
                            quota = (row.quotiety).ToString("F2") + "元";
                        }
                        // A fee scale that is not found gives null here, and feenumber and feeitem
                        // are then sent as empty strings.
                        FeeScale item = feescales.Where(c => c.id == row.feescale).FirstOrDefault();
                        pager.rows.Add(new
                        {
                            row.id,
                            organ = Wlniao.i.Organ.GetName(icommon, row.organ),
                            row.student,
                            row.studentname,
                            row.feescale,
                            feenumber = item == null ? "" : item.feenumber,
                            feeitem = item == null ? "" : item.name,
                            mode,
                            quota,
                            reasons = row.reasons,
                            row.state,
                            row.times,
                            create = Wlniao.DateTools.FormatUnix(row.create, "yyyy年MM月dd日"),
                        });
                    }
                }
                catch (Exception e)
                {
                    // Any failure while querying or building rows is logged and set on
                    // pager.message; rows already added stay and the pager is still returned.
                    Loger.Error(e.Message);
                    pager.message = e.Message;
                }
                return Json(pager);
            }
            else if (method == "stop")
            {
                // Switching review off or on is only allowed when the stored SuperId setting
                // equals the caller's _sid.
                if (icommon.Setting("SuperId", "") == _sid)
                {
                    icommon.SetSetting("DiscountVerify", "false");
                    return Json(new { success = true });
                }
                else
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
            }
            else if (method == "open")
            {
                if (icommon.Setting("SuperId", "") == _sid)
                {
                    icommon.SetSetting("DiscountVerify", "true");
                    return Json(new { success = true });
                }
                else
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
            }
            else if (method == "sendto")
            {
                string id = GetRequest("id", "");
                Discount remission = db.Discount.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                // Only records in state 1 or below can be sent; anything else, or a missing
                // record, gets the invalid-record message.
                if (remission != null && remission.state <= 1)
                {
                    //先检查用户是否有权限提交申请
                    if (!PermissionOrgan(remission.organ, "School_Discount_Editor", _sid))
                    {
                        return Json(new { message = "您暂无进行当前操作的权限" });
                    }

                    // The DiscountVerify setting decides whether a reviewer step is needed: "true"
                    // parks the record at state 2, any other value approves it at once with state
                    // 3.
                    if (icommon.Setting("DiscountVerify", "") == "true")
                    {
                        remission.state = 2;
                        // If SaveChanges reports no rows written, neither success branch returns
                        // and the failure message at the end of the branch is sent.
                        if (db.SaveChanges() > 0)
                        {
                            return Json(new { success = true, message = "送审成功，请等候相关人员审核" });
                        }
                    }
                    else
                    {
                        remission.state = 3;
                        if (db.SaveChanges() > 0)
                        {
                            return Json(new { success = true, message = "送审成功，申请已自动审核" });
                        }
                    }
                }
                else
                {
                    return Json(new { message = "要送审的记录无效" });
                }
                return Json(new { message = "提交失败，记录未送审" });
            }
            else if (method == "reback")
            {
                string id = GetRequest("id", "");
                Discount remission = db.Discount.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                // Rejecting applies only to records waiting at state 2, and sends them back to
                // state 1 so they can be resubmitted.
                if (remission != null && remission.state == 2)
                {
                    //先检查用户是否有权限
                    if (!PermissionOrgan(remission.organ, "School_Discount_Verify", _sid))
                    {
                        return Json(new { message = "您暂无进行当前操作的权限" });
                    }

                    remission.state = 1;
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { success = true, message = "优惠申请驳回成功" });
                    }
                }
                else
                {
                    return Json(new { message = "要驳回的记录无效" });
                }
                return Json(new { message = "驳回失败，请稍后在重新操作" });
            }
            else if (method == "verify")
            {
                string id = GetRequest("id", "");
                Discount remission = db.Discount.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                // Approval also requires state 2 and the verify permission on the record's organ;
                // it ends at state 3.
                if (remission != null && remission.state == 2)
                {
                    //先检查用户是否有权限
                    if (!PermissionOrgan(remission.organ, "School_Discount_Verify", _sid))
                    {
                        return Json(new { message = "您暂无进行当前操作的权限" });
                    }

                    remission.state = 3;
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { success = true, message = "优惠申请审核成功" });
                    }
                }
                else
                {
                    return Json(new { message = "要审核的记录无效" });
                }
                return Json(new { message = "审核失败，请稍后在重新操作" });
            }
            else if (method == "delete")
            {
                string id = GetRequest("id", "");
                Discount remission = db.Discount.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                if (remission != null)
                {
                    // Records whose times value is below 1 are refused before the permission
                    // check, so only records with times of 1 or more can be deleted here.
                    if (remission.times < 1)
                    {
                        return Json(new { message = "禁止删除已使用的优惠" });
                    }
                    //先检查用户是否有权限
                    if (!PermissionOrgan(remission.organ, "School_Discount_Delete", _sid))
                    {
                        return Json(new { message = "您暂无进行当前操作的权限" });
                    }

                    // The record is removed from the context and only leaves the store when
                    // SaveChanges writes it.
                    db.Remove(remission);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { success = true, message = "提交成功，记录已删除" });
                    }
                }
                else
                {
                    return Json(new { message = "要删除的记录无效" });
                }
                return Json(new { message = "提交失败，记录未删除" });
            }
            else if (method == "deleteverify")
            {
                string id = GetRequest("id", "");
                Discount remission = db.Discount.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                if (remission != null)
                {
                    if (remission.times < 1)
                    {
                        return Json(new { message = "禁止删除已使用的优惠" });
                    }
                    //先检查用户是否有权限
                    if (!Permission("School_Discount_DeleteVerify", _sid))
                    {
                        return Json(new { message = "您暂无进行当前操作的权限" });
                    }

                    db.Remove(remission);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { success = true, message = "提交成功，记录已删除" });
                    }
                }
                else
                {
                    return Json(new { message = "要删除的记录无效" });
                }
                return Json(new { message = "提交失败，记录未删除" });
            }
            // Reached only when method matched none of the branches above.
            if (Permission("School_Discount_VerifyAll", ""))
            {
                string _student = GetRequest("student", "");
                Student student = db.Student.Where(a => a.wkey == _wkey && a.id == _student).FirstOrDefault();
                // When the student id matches a student, the student's organ is used; otherwise
                // the organ request value is passed on.
                ViewBag.Organ = student == null ? GetRequest("organ", "") : student.organ;
                ViewBag.Student = student == null ? "" : _student;
                ViewBag.StudentName = student == null ? "" : student.name;
                // The display text is the name, followed by ":" and the student id only when that
                // id is set.
                ViewBag.StudentShow = student == null ? "" : student.name + (student.studentid == null || string.IsNullOrEmpty(student.studentid) ? "" : ":" + student.studentid);
                // The view gets the current review setting as a bool so it can reflect whether
                // submissions need review.
                ViewBag.DiscountVerify = icommon.Setting("DiscountVerify", "") == "true";
                ViewBag.Label_feenumber = icommon.GetLabel("feenumber", "缴费代码");
                return View("~/Views/charge/discountall.cshtml");
            }
            else
            {
                return NoPermission(false);
            }
        }
    }
}
