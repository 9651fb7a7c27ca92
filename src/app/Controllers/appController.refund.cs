/*
 * Manages refund requests for one student and fee item through a small state cycle driven by the
 * request's method value. "set" validates the form and inserts a request at state 0. "sendto"
 * moves a state 0 or 1 request to 2, "reback" returns a state 2 request to 1, and "verify" moves
 * it from 2 to 3 and, when its payway is 0, credits the amount to the student's prepaid ledger.
 * "delete" removes only requests still at state 0 or 1, "pager" lists the requests of one school
 * or student, and any other value renders the refund page. Every record lookup is limited to the
 * current tenant key _wkey.
 */
using System;
using Wlniao;
using Wlniao.Data;
using Wlniao.Text;
using Wlniao.Web;
using Wlniao.Email;
using Wlniao.Log;
using Wlniao.Open;
using Wlniao.i;
using Wlniao.XCore;
using Wlniao.WeAPP;
using Wlniao.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Linq;
using Models;

namespace App.Controllers
{
	/// <summary>
	/// 控制器类
	/// </summary>
    public partial class appController : iController
    {
        /// <summary>
        /// 退费管理
        /// </summary>
        public IActionResult refund()
        {
            // Every path through this branch returns, so the checks below run in order and only
            // the first failing one is reported.
            if (this.method == "set")
            {
                var organ = GetRequest("organ");
                var student = GetRequest("student");
                var feescale = GetRequest("feescale");
                var p_price = GetRequest("price");
                var p_count = GetRequest("count");
                var p_amount = GetRequest("amount");
                var reasons = GetRequest("reasons");

                // The parsed numbers start at zero, and create starts at DateTime.MinValue, which
                // later stands for "no date chosen".
                double price =0;
                double count =0;
                double amount =0;
                DateTime create=DateTime.MinValue;
                // Fields are checked in form order, so the first missing or unparsable value
                // decides the error message; numbers go through double.TryParse with the current
                // culture.
                if (string.IsNullOrEmpty(student))
                    return Json(new myJson.Error("缴费学员未选择，请选择"));
                if (string.IsNullOrEmpty(student) && string.IsNullOrEmpty(organ))
                    return Json(new myJson.Error("所属校园未选择，请选择"));
                if (string.IsNullOrEmpty(feescale))
                    return Json(new myJson.Error("缴费项目未选择，请选择"));
                if (string.IsNullOrEmpty(p_price))
                    return Json(new myJson.Error("退费单价未填写，请填写"));
                if (!double.TryParse(p_price, out price))
                    return Json(new myJson.Error("退费单价格式不对"));
                if (string.IsNullOrEmpty(p_count))
                    return Json(new myJson.Error("退费数量未填写，请填写"));
                if (!double.TryParse(p_count, out count))
                    return Json(new myJson.Error("退费数量格式不对"));
                if (string.IsNullOrEmpty(p_amount))
                    return Json(new myJson.Error("退费金额未填写，请填写"));
                if (!double.TryParse(p_amount, out amount))
                    return Json(new myJson.Error("退费金额格式不对"));
                // The refund date is optional: an empty value leaves create at MinValue, while a
                // value that fails to parse is rejected.
                if (!string.IsNullOrEmpty(GetRequest("create")) && (DateTime.TryParse(GetRequest("create"), out create)) == false)
                    return Json(new myJson.Error("你选择的退费时间无效"));
                if (string.IsNullOrEmpty(reasons))
                    return Json(new myJson.Error("申请原因未填写，请填写"));

                // Permission is first checked against the organ sent in the request; the student's
                // own organ is checked again further down.
                if (PermissionOrgan(organ, "School_Refund_Editor", _sid))
                {
                    // When create is in the query string, DateTools.Convert parses it again and
                    // its result replaces the DateTime.TryParse value.
                    if (Request.Query.ContainsKey("create"))
                    {
                        create = DateTools.Convert(GetRequest("create"));
                    }
                    // A date later than now is rejected; MinValue always passes because it is
                    // earlier than any current time.
                    if (create > DateTools.GetNow())
                    {
                        return Json(new myJson.Error("所选日期不能大于当前时间"));
                    }
                    // The student must exist in this tenant and have a name; otherwise the request
                    // is refused as invalid.
                    var st = db.Student.Where(a => a.wkey == _wkey && a.id == student).FirstOrDefault();
                    if (st == null || string.IsNullOrEmpty(st.name))
                    {
                        return Json(new myJson.Error("提交失败，要编辑的记录无效"));
                    }
                    // If the student belongs to a different organ than the one requested, the
                    // editor right is also needed there, because the row is filed under the
                    // student's organ.
                    if (st.organ != organ && !PermissionOrgan(st.organ, "School_Refund_Editor", _sid))
                    {
                        return Json(new myJson.Error("您暂无进行当前操作的权限"));
                    }
                    var row = new Refund();
                    row.id = MyContext.NewId();
                    row.wkey = _wkey;
                    row.organ = st.organ;
                    row.student = student;
                    row.reasons = reasons;
                    row.feescale = feescale;
                    // price is stored as text with two decimals, e.g. 12.5 becomes "12.50", while
                    // count and amount stay numeric.
                    row.price = price.ToString("F2");
                    row.count = count;
                    row.amount = amount;
                    // create defaults to now and is replaced by the chosen date only when one was
                    // given.
                    row.create = Wlniao.DateTools.GetUnix();
                    row.payway = GetRequestInt("payway");
                    if (create > DateTime.MinValue)
                    {
                        row.create = DateTools.GetUnix(create);
                    }
                    // State 0 is where the cycle starts; sendto, reback, verify and delete all
                    // test this field.
                    row.state = 0;
                    row.createsid = _sid;
                    // The fee item must belong to the same tenant and to the student's organ, and
                    // its state must be at least 1.
                    var scale = db.FeeScale.Where(a => a.wkey == _wkey && a.organ == row.organ && a.id == row.feescale).FirstOrDefault();
                    // Count and amount are required to be above zero only after the fee item
                    // passes, so a zero or negative value is caught here rather than during
                    // parsing.
                    if (scale == null || scale.state < 1)
                    {
                        return Json(new myJson.Error("您选择的收费项目无效，请重新选择"));
                    }
                    else if (row.count <= 0)
                    {
                        return Json(new myJson.Error("退费数量必须大于零"));
                    }
                    else if (row.amount <= 0)
                    {
                        return Json(new myJson.Error("退费金额必须大于零"));
                    }
                    else
                    {
                        // The fee item name is copied onto the request, so listings can show it
                        // without reading FeeScale again.
                        row.feescalename = scale.name;
                        db.Add(row);
                        if (db.SaveChanges() > 0)
                        {
                            // After a successful save, the organ is stored in the select_organ
                            // cookie.
                            Response.Cookies.Append("select_organ", row.organ);
                            return Json(new myJson.Success <bool,string>(true, "提交成功，优惠申请已添加，请尽快提交审核"));
                        }
                    }
                    // Reached when SaveChanges reports that no rows were written.
                    return Json(new myJson.Error("提交失败，您的操作未保存"));
                }
                else
                {
                    return Json(new myJson.Error("您暂无进行当前操作的权限"));
                }
            }
            // A listing needs a student or a school; with neither, only a message is returned and
            // rows stay unset.
            if (method == "pager")
            {
                var key = GetRequest("key");
                var term = GetRequest("term");
                var school = GetRequest("school");
                var student = GetRequest("student");
                var page = new Pager<dynamic>()
                {
                    page = GetRequestInt("page"),
                    size = GetRequestInt("rows")
                };
                if (string.IsNullOrEmpty(student) && string.IsNullOrEmpty(school))
                {
                    page.message = "请选择需要管理的校园";
                }
                else
                {
                    try
                    {
                        // The filter starts from the tenant key, and each parameter that is given
                        // narrows it further through And.
                        System.Linq.Expressions.Expression<Func<Refund, bool>> where = c => c.wkey == _wkey;
                        if (!string.IsNullOrEmpty(student))
                        {
                            where = where.And(c => c.student == student);
                        }
                        if (!string.IsNullOrEmpty(school))
                        {
                            where = where.And(c => c.organ == school);
                        }
                        // A key that exactly matches the name of one or more undeleted students
                        // filters by their ids; otherwise the key is searched for inside the
                        // reasons text, so one key never matches both ways at once.
                        if (!string.IsNullOrEmpty(key))
                        {
                            var students = db.Student.Where(a => a.name == key && a.wkey == _wkey && a.del == 0).Select(a => a.id).ToArray();
                            if (students.Length > 0)
                            {
                                where = where.And(c => students.Contains(c.student));
                            }
                            else
                            {
                                where = where.And(c => c.reasons.Contains(key));
                            }
                        }
                        // total counts every match before paging, so the client gets the full
                        // count while rows hold just one page.
                        page.total = db.Refund.Where(where).Count();
                        page.rows = new List<dynamic>();
                        // Rows are sorted newest first by create, and page.index is used as
                        // 1-based, e.g. index 3 with size 20 skips 40 rows and takes the next 20.
                        foreach (var row in db.Refund.Where(where).OrderByDescending(c => c.create).Skip((page.index - 1) * page.size).Take(page.size).ToList())
                        {
                            // Each row reads its student separately, and a student no longer found
                            // in the tenant is shown with a placeholder name.
                            var st=db.Student.Where(a => a.wkey == _wkey && a.id == row.student).FirstOrDefault();
                            // A count that formats as 0.00 is sent as an empty string, and create
                            // is formatted as a date only.
                            page.rows.Add(new
                            {
                                id = row.id,
                                student = row.student,
                                studentName =st == null ?"失效学员" : st.name,
                                feescale = row.feescale,
                                feescaleName = row.feescalename,
                                price = row.price,
                                count = row.count.ToString("F2")=="0.00"?"": row.count.ToString("F2"),
                                amount = row.amount.ToString("F2"),
                                reasons = row.reasons,
                                payway = row.payway,
                                state = row.state,
                                create = DateTools.FormatUnix(row.create,"yyyy年MM月dd日"),
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any error during the query is logged and its message returned in the
                        // pager, so the response is still a normal pager.
                        Loger.Error(ex.Message);
                        page.message = ex.Message;
                    }
                }
                return Json(page);
            }
            if (method == "sendto")
            {
                var id = GetRequest("id");
                var row = db.Refund.Where(a => a.id == id && a.wkey == _wkey).FirstOrDefault();
                // Only requests at state 0 or 1 can be sent for review; anything already at state
                // 2 or 3 is refused.
                if (row == null || row.state > 1)
                {
                    return Json(new myJson.Error("要送审的记录无效"));
                }
                if (PermissionOrgan(row.organ, "School_Refund_Editor", _sid))
                {
                    row.state = 2;
                    db.Update(row);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new myJson.Success<bool,string>(true, "送审成功，请等候相关人员审核"));
                    }
                    return Json(new myJson.Error("提交失败，记录未送审"));
                }
                else
                {
                    return Json(new myJson.Error("您暂无进行当前操作的权限"));
                }
            }
            if (method == "reback")
            {
                var id = GetRequest("id");
                var row = db.Refund.Where(a => a.id == id && a.wkey == _wkey).FirstOrDefault();
                // Rejecting and approving both require state 2, and both check the verify right
                // rather than the editor right.
                if (row == null || row.state != 2)
                {
                    return Json(new myJson.Error("要驳回的记录无效"));
                }
                if (PermissionOrgan(row.organ, "School_Refund_Verify", _sid))
                {
                    // Rejection sets state 1, after which sendto can submit the request again and
                    // delete can remove it.
                    row.state = 1;
                    db.Update(row);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new myJson.Success<bool,string>(true, "退费申请驳回成功"));
                    }
                    return Json(new myJson.Error("驳回失败，请稍后在重新操作"));
                }
                else
                {
                    return Json(new myJson.Error("您暂无进行当前操作的权限"));
                }
            }
            if (method == "verify")
            {
                var id = GetRequest("id");
                var row = db.Refund.Where(a => a.id == id && a.wkey == _wkey).FirstOrDefault();
                if (row == null || row.state != 2)
                {
                    return Json(new myJson.Error("要审核的记录无效"));
                }
                if (PermissionOrgan(row.organ, "School_Refund_Verify", _sid))
                {
                    row.state = 3;
                    row.verifysid = _sid;
                    row.verify = Wlniao.DateTools.GetUnix();

                    // Only a request with payway 0 touches the prepaid ledger; any other payway
                    // changes just the request state.
                    if (row.payway == 0)
                    {
                        var rf = new RetainerFee();
                        rf.id = MyContext.NewId();
                        rf.wkey = _wkey;
                        rf.type = 3;
                        rf.organ = row.organ;
                        rf.student = row.student;
                        rf.ispay = 1;
                        rf.amount = System.Math.Round(row.amount, 2);
                        // The new balance is the sum of the student's paid ledger entries plus
                        // this positive refund, e.g. existing entries of 100.00 and a refund of
                        // 30.00 give 130.00; the id filter leaves out the new entry, which is not
                        // saved yet.
                        rf.balance = System.Math.Round(db.RetainerFee.Where(a => a.wkey == rf.wkey && a.student == rf.student && a.ispay == 1 && a.id != rf.id).Sum(a => a.amount) + rf.amount, 2);
                        rf.create = DateTools.GetUnix();
                        rf.paytime = row.verify;
                        rf.payid = "";
                        rf.purpose = "退费";
                        rf.remarks = row.reasons;
                        // source holds the refund id, which links this ledger entry back to its
                        // request.
                        rf.source = row.id;
                        db.Add(rf);
                    }
                    // The state change and any ledger entry are written by the same SaveChanges
                    // call.
                    db.Update(row);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new myJson.Success<bool,string>(true, "退费申请审核成功"));
                    }
                    return Json(new myJson.Error("审核失败，请稍后在重新操作"));
                }
                else
                {
                    return Json(new myJson.Error("您暂无进行当前操作的权限"));
                }
            }
            if (method == "delete")
            {
                var id = GetRequest("id");
                var row = db.Refund.Where(a => a.id == id && a.wkey == _wkey).FirstOrDefault();
                if (row == null)
                {
                    return Json(new myJson.Error("要删除的记录无效"));
                }
                // A request that has been sent for review or approved (state above 1) cannot be
                // deleted, and this is checked before the permission.
                if (row.state > 1)
                {
                    return Json(new myJson.Error("禁止删除已送审的记录"));
                }
                if (PermissionOrgan(row.organ, "School_Refund_Delete", _sid))
                {
                    db.Remove(row);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new myJson.Success<bool,string>(true, "提交成功，记录已删除"));
                    }
                    return Json(new myJson.Error("提交失败，记录未删除"));
                }
                else
                {
                    return Json(new myJson.Error("您暂无进行当前操作的权限"));
                }
            }
            // When the student parameter matches a student in this tenant, the page is preset to
            // that student and its organ; otherwise only the organ parameter is passed through.
            if (Permission("School_Refund"))
            {
                var _student = GetRequest("student");
                var st = db.Student.Where(a => a.wkey == _wkey && a.id == _student).FirstOrDefault();
                ViewBag.Organ = st == null ? GetRequest("organ") : st.organ;
                ViewBag.Student = st == null ? "" : _student;
                ViewBag.StudentName = st == null ? "" : st.name;
                // StudentShow adds ":" and the student number when one is set, e.g. a number 1023
                // gives "name:1023".
                ViewBag.StudentShow = st == null ? "" : st.name + (st.studentid == null || string.IsNullOrEmpty(st.studentid) ? "" : ":" + st.studentid);
                return View("~/Views/charge/refund.cshtml");
            }
            else
            {
                return NoPermission(false);
            }
        }
    }
}
