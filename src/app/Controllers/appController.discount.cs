/*
 * Handles student discount requests through a small workflow held in Discount.state: set creates a
 * draft (0), sendto submits it (2) or approves it at once (3) depending on the DiscountVerify
 * setting, reback returns a submitted one to rejected (1), and verify approves it (3). pager lists
 * requests with readable mode and amount text, two delete actions remove unused requests, and a
 * request with no recognised method renders the page view.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using iServerLibrary;
using Microsoft.AspNetCore.Mvc;
using Wlniao;
using Wlniao.Data;
using Wlniao.Log;
using Models;
using System.Linq;
using Wlniao.WeAPP;
namespace App.Controllers
{
    public partial class appController : Wlniao.i.iController
    {
        /// <summary>
        /// 学生优惠管理
        /// </summary>
        public IActionResult discount()
        {

            #region 保存优惠申请
            // Input is checked in a fixed order and the first failure returns its message;
            // quotiety must parse as a number.
            if (method == "set")
            {
                string organ = GetRequest("organ", "");
                string student = GetRequest("student", "");
                string feescale = GetRequest("feescale", "");
                string mode = GetRequest("mode", "");
                string quotiety = GetRequest("quotiety", "");
                string reasons = GetRequest("reasons", "");
                Double tmpDouble = 0;
                if (string.IsNullOrEmpty(student))
                {
                    return Json(new XError<string>("缴费学员未选择，请选择"));
                }
                if (string.IsNullOrEmpty(student) && string.IsNullOrEmpty(organ))
                {
                    return Json(new XError<string>("所属校园未选择，请选择"));
                }
                if (string.IsNullOrEmpty(feescale))
                {
                    return Json(new XError<string>("缴费项目未选择，请选择"));
                }
                if (string.IsNullOrEmpty(mode))
                {
                    return Json(new XError<string>("优惠方式未选择，请选择"));
                }
                if (!Double.TryParse(quotiety, out tmpDouble))
                {
                    return Json(new XError<string>("金额格式不对"));
                }
                if (string.IsNullOrEmpty(reasons))
                {
                    return Json(new XError<string>("申请原因未填写，请填写"));
                }
                {
                    // The student must exist under this _wkey and have a name, and permission is
                    // checked against the student's own organ, not the posted organ.
                    var sdt = db.Student.Where(a => a.wkey == _wkey && a.id == student).FirstOrDefault();
                    if (sdt == null || string.IsNullOrEmpty(sdt.name))
                    {
                        return Json(new XError<string>("提交失败，要编辑的记录无效"));
                    }
                    if (!PermissionOrgan(sdt.organ, "School_Discount_Editor", _sid))
                    {
                        return Json(new XError<string>("您暂无进行当前操作的权限"));
                    }
                    // The new request starts as a draft (state 0) stamped with the current Unix
                    // time and creating user; the organ comes from the student record.
                    Discount row = new Discount();
                    row.id = MyContext.NewId();
                    row.wkey = _wkey;
                    row.organ = sdt.organ;
                    row.student = student;
                    row.studentid = sdt.studentid;
                    row.studentname = sdt.name;
                    row.reasons = reasons;
                    row.create = DateTools.GetUnix();
                    row.feescale = feescale;
                    row.state = 0;
                    row.mode = Wlniao.Convert.ToInt(mode);
                    row.quotiety = tmpDouble;
                    // times starts at 999, and delete later refuses requests whose times has
                    // dropped below 1.
                    row.times = 999;
                    row.createsid = _sid;
                    // The fee item must belong to the student's organ and be enabled (state 1 or
                    // more).
                    var fdt = db.FeeScale.Where(a => a.wkey == _wkey && a.organ == row.organ && a.id == row.feescale).FirstOrDefault();
                    if (fdt == null || fdt.state < 1)
                    {
                        return Json(new XError<string>("您选择的收费项目无效，请重新选择"));
                    }
                    // Mode 0 stores the share still paid, which must lie in [0, 1): 0.85 is
                    // accepted, 1 is refused.
                    if (row.mode == 0)
                    {
                        if (tmpDouble < 0 || tmpDouble >= 1)
                        {
                            return Json(new XError<string>("您填写的折扣无效"));
                        }
                    }
                    // Mode 1 stores a unit price that must be non-negative and below the item
                    // price: with price 500, 450 passes and 500 is refused.
                    if (row.mode == 1)
                    {
                        if (tmpDouble < 0 || tmpDouble >= fdt.price)
                        {
                            return Json(new XError<string>("您填写的优惠价格无效"));
                        }
                    }
                    // Nothing is added until every check has passed, so a refused request leaves
                    // no row behind.
                    db.Add<Discount>(row);
                    if (db.SaveChanges() > 0)
                    {
                        Response.Cookies.Append("select_organ", row.organ);
                        return Json(new XRet<bool, string>(true, "提交成功，优惠申请已添加，请尽快提交审核"));
                    }
                    else
                    {
                        return Json(new XError<string>("提交失败，您的操作未保存"));
                    }
                }
            }
            #endregion

            #region 分页列表
            if (method == "pager")
            {
                string key = GetRequest("key", "");
                string term = GetRequest("term", "");
                string school = GetRequest("school", "");
                string student = GetRequest("student", "");
                var pager = new Pager<object>
                {
                    page = GetRequestInt("page"),
                    size = GetRequestInt("rows")
                };
                // Either a student or a school is required; each one given adds its filter, and a
                // key matches the student name or the reason.
                if (string.IsNullOrEmpty(student) && string.IsNullOrEmpty(school))
                {
                    pager.message = "请选择需要管理的校园";
                }
                else
                {
                    try
                    {
                        Expression<Func<Discount, bool>> expression = c => c.wkey == _wkey;
                        if (!string.IsNullOrEmpty(student))
                        {
                            expression = expression.And(c => c.student == student);
                        }
                        if (!string.IsNullOrEmpty(school))
                        {
                            expression = expression.And(c => c.organ == school);
                        }
                        if (!string.IsNullOrEmpty(key))
                        {
                            expression = expression.And(c => c.studentname.Contains(key) || c.reasons.Contains(key));
                        }
                        pager.total = db.Discount.Where(expression).Count();
                        // Newest requests come first, and the page skips (index - 1) × size rows.
                        var list = db.Discount.Where(expression).OrderByDescending(c => c.create).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList();
                        // Fee items for every distinct item on the page are loaded in one query
                        // and matched in memory; a missing item shows empty number and name.
                        var ids = list.Select(a => a.feescale).Distinct().ToArray();
                        var feelist = db.FeeScale.Where(c => c.wkey == _wkey && ids.Contains(c.id)).ToList();
                        foreach (var row in list)
                        {
                            string mode = "", quotiety = "";
                            // Mode 0 shows tenths of the paid share, e.g. 0.85 becomes "8.5折";
                            // modes 1 and 2 show the amount with two decimals; any other mode
                            // leaves both texts empty.
                            if (row.mode == 0)
                            {
                                mode = "打折";
                                quotiety = (row.quotiety * 10).ToString("F1") + "折";
                            }
                            if (row.mode == 1)
                            {
                                mode = "优惠价";
                                quotiety = row.quotiety.ToString("F2") + "元";
                            }
                            if (row.mode == 2)
                            {
                                mode = "减免";
                                quotiety = row.quotiety.ToString("F2") + "元";
                            }
                            var feescale = feelist.Where(c => c.id == row.feescale).FirstOrDefault();
                            pager.rows.Add(new
                            {
                                id = row.id,
                                student = row.student,
                                name = row.studentname,
                                item = row.feescale,
                                feenumber = feescale == null ? "" : feescale.feenumber,
                                feename = feescale == null ? "" : feescale.name,
                                mode = mode,
                                quotiety = quotiety,
                                reasons = row.reasons,
                                state = row.state,
                                times = row.times,
                                time_create = DateTools.FormatUnix(row.create, "yyyy年MM月dd日")
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        Loger.Error(e.Message);
                        pager.message = e.Message;
                    }
                }
                return Json(pager);
            }
            #endregion

            #region 优惠申请送审
            if (method == "sendto")
            {
                string id = GetRequest("id", "");
                Discount row = db.Discount.Where(a => a.id == id).FirstOrDefault();
                // Only drafts (0) and rejected requests (1) can be sent; submitted or approved
                // ones are refused.
                if (row == null || row.state > 1)
                {
                    return Json(new XError<string>("要送审的记录无效"));
                }
                if (!PermissionOrgan(row.organ, "School_Discount_Editor", _sid))
                {
                    return Json(new XError<string>("您暂无进行当前操作的权限"));
                }
                // With DiscountVerify set to "true" the request waits as submitted (2); with any
                // other value it is approved at once (3).
                if (icommon.Setting("DiscountVerify", "") == "true")
                {
                    row.state = 2;
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new XRet<bool, string>(true, "送审成功，请等候相关人员审核"));
                    }
                }
                else
                {
                    row.state = 3;
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new XRet<bool, string>(true, "送审成功，申请已自动审核"));
                    }
                }
                // Reached when the save wrote no row in either case.
                return Json(new XError<string>("提交失败，记录未送审"));
            }
            #endregion

            #region 优惠申请审核
            if (method == "reback")
            {
                string id = GetRequest("id", "");
                Discount row = db.Discount.Where(a => a.id == id).FirstOrDefault();
                // Only submitted requests (state 2) can be rejected, and the check uses the verify
                // permission of the request's organ.
                if (row == null || row.state != 2)
                {
                    return Json(new XError<string>("要驳回的记录无效"));
                }
                if (!PermissionOrgan(row.organ, "School_Discount_Verify", _sid))
                {
                    return Json(new XError<string>("您暂无进行当前操作的权限"));
                }
                row.state = 1;
                if (db.SaveChanges() > 0)
                {
                    return Json(new XRet<bool, string>(true, "优惠申请驳回成功"));
                }
                return Json(new XError<string>("驳回失败，请稍后在重新操作"));
            }
            #endregion

            #region 优惠申请审核
            if (method == "verify")
            {
                string id = GetRequest("id", "");
                Discount row = db.Discount.Where(a => a.id == id).FirstOrDefault();
                // Approval also needs state 2 and the organ's verify permission, and moves the
                // request to 3.
                if (row == null || row.state != 2)
                {
                    return Json(new XError<string>("要审核的记录无效"));
                }
                if (!PermissionOrgan(row.organ, "School_Discount_Verify", _sid))
                {
                    return Json(new XError<string>("您暂无进行当前操作的权限"));
                }
                row.state = 3;
                if (db.SaveChanges() > 0)
                {
                    return Json(new XRet<bool, string>(true, "优惠申请审核成功"));
                }
                return Json(new XError<string>("审核失败，请稍后在重新操作"));
            }
            #endregion

            #region 删除优惠申请
            if (method == "delete")
            {
                string id = GetRequest("id", "");
                Discount row = db.Discount.Where(a => a.id == id).FirstOrDefault();
                if (row == null)
                {
                    return Json(new XError<string>("要删除的记录无效"));
                }
                // A request whose times has fallen below 1 counts as used and cannot be deleted;
                // unlike the state actions, deletion removes the row.
                if (row.times < 1)
                {
                    return Json(new XError<string>("禁止删除已使用的优惠"));
                }
                if (!PermissionOrgan(row.organ, "School_Discount_Delete", _sid))
                {
                    return Json(new XError<string>("您暂无进行当前操作的权限"));
                }
                db.Remove<Discount>(row);
                if (db.SaveChanges() > 0)
                {
                    return Json(new XRet<bool, string>(true, "提交成功，记录已删除"));
                }
                else
                {
                    return Json(new XError<string>("提交失败，记录未删除"));
                }
            }
            #endregion

            #region 删除优惠申请（平台权限）
            if (method == "deleteverify")
            {
                string id = GetRequest("id", "");
                Discount row = db.Discount.Where(a => a.id == id).FirstOrDefault();
                if (row == null)
                {
                    return Json(new XError<string>("要删除的记录无效"));
                }
                if (row.times < 1)
                {
                    return Json(new XError<string>("禁止删除已使用的优惠"));
                }
                // Same rules as delete, but the permission is checked without an organ, through
                // School_Discount_DeleteVerify.
                if (!Permission("School_Discount_DeleteVerify", _sid))
                {
                    return Json(new XError<string>("您暂无进行当前操作的权限"));
                }
                db.Remove<Discount>(row);
                if (db.SaveChanges() > 0)
                {
                    return Json(new XRet<bool, string>(true, "提交成功，记录已删除"));
                }
                else
                {
                    return Json(new XError<string>("提交失败，记录未删除"));
                }
            }
            #endregion

            // The view is pre-filled from an optional student id: its organ, id and name, or the
            // posted organ when no student matches.
            if (Permission("School_Discount", ""))
            {
                string _student = GetRequest("student", "");
                var student = db.Student.Where(a => a.wkey == _wkey && a.id == _student).FirstOrDefault();
                ViewBag.Organ = student == null ? GetRequest("organ", "") : student.organ.ToString();
                ViewBag.Student = student == null ? "" : _student;
                ViewBag.StudentName = student == null ? "" : student.name;
                // The display text is the name, followed by ":" and the student number when one
                // exists.
                ViewBag.StudentShow = student == null ? "" : student.name + (student.studentid == null || string.IsNullOrEmpty(student.studentid) ? "" : ":" + student.studentid);
                ViewBag.Label_feenumber = icommon.GetLabel("feenumber", "缴费代码");
                return View("~/Views/charge/discount.cshtml");
            }
            return NoPermission(false);
        }
    }
}
