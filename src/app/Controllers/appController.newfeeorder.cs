/*
 * Creates fee orders and renders the form used to create them, both behind the
 * School_FeeOrder_Create permission and both tied to the current term. The current term is the
 * state 1 term with the highest year, then the highest term. With method "create", the "data"
 * field lists fee scales with their counts and date ranges, and every listed student is checked
 * before anything is built. One FeeOrder is then built per student, with one FeeOrderDetail per
 * scale and any matching discount applied, and all of them are saved in a single SaveChanges.
 * Otherwise the form is filled in either from a class or from a student and that student's latest
 * entrance.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using Wlniao;
using XCore = Wlniao.XCore;
using System.Collections.Generic;
using System.Linq;
using Models;
using Wlniao.Text;
using Wlniao.WeAPP;


namespace App.Controllers
{
    public partial class appController : Wlniao.i.iController
    {
        /// <summary>
        /// 创建收费订单
        /// </summary>
        /// <returns></returns>
        public IActionResult newfeeorder()
        {
            // In create, this only decides whether the new order's id is returned. On the form
            // path, a non-empty value switches to student mode.
            var student = GetRequest("student", "");
            if (method == "create")
            {
                if (Permission("School_FeeOrder_Create", ""))
                {
                    var term = db.Term.Where(a => a.wkey == _wkey && a.state == 1).OrderByDescending(c => c.year).ThenByDescending(c => c.term).FirstOrDefault();
                    // Without a named current term, create returns an error and the form shows a
                    // link to set one.
                    if (term == null || string.IsNullOrEmpty(term.name))
                    {
                        return Json(new { message = "暂未设置当前学期，请先设置" });
                    }
                    var organ = GetRequest("organ", "");
                    var classes = GetRequest("classes", "");
                    // Items are separated by "##" and their fields by "#": scale id, count and
                    // date range. Each item is read as data[0] through data[2].
                    var datas = GetRequest("data", "").SplitBy("##");
                    var scales = new List<FeeScale>();
                    var fullprice = 0.0;
                    foreach (var item in datas)
                    {
                        var data = item.SplitBy("#");
                        // Each scale must exist under the current wkey with a state of at least 1,
                        // and its count must parse as a double; the first bad item ends the
                        // request.
                        var scale = db.FeeScale.Where(a => a.wkey == _wkey && a.id == data[0]).FirstOrDefault();
                        var count = 0.0;
                        if (scale == null || scale.state < 1)
                        {
                            return Json(new { message = "您选择了未启用的收费项，请返回修改" });
                        }
                        else if (!double.TryParse(data[1], out count))
                        {
                            return Json(new { message = "您填写的缴费数量格式错误，请返回修改" });
                        }
                        // The parsed count and date are held on the scale objects so the detail
                        // loop below can read them.
                        scale.count = count;
                        scale.date = data[2];
                        scales.Add(scale);
                        // fullprice is the unrounded sum of count × price with no discount, for
                        // example 2 × 150 + 1 × 300 = 600. That same value is set on every
                        // student's order.
                        fullprice += (scale.count * scale.price);
                    }
                    if (scales.Count != datas.Length)
                    {
                        return Json(new { message = "收费项目提取失败，请刷新重试" });
                    }
                    // Student ids are comma-separated, and each one gets its own order.
                    var students = GetRequest("students", "").SplitBy(",");
                    // The class is loaded only when a classes id was given.
                    var _class = string.IsNullOrEmpty(classes) ? null : db.Classes.Where(a => a.wkey == _wkey && a.id == classes).FirstOrDefault();
                    foreach (string stu in students)
                    {
                        var _stu = db.Student.Where(a => a.wkey == _wkey && a.id == stu).FirstOrDefault();
                        if (_stu == null)
                        {
                            return Json(new { message = "所选学员无效" });
                        }
                        // If a class id was given but not found, the student is accepted only when
                        // the student's own classes equals that id.
                        if (!string.IsNullOrEmpty(classes) && _class == null && _stu.classes != classes)
                        {
                            return Json(new { message = "您所选的班级信息加载失败" });
                        }
                        // If an organ was given, it must match either the student's organ or the
                        // loaded class's organ.
                        if (!string.IsNullOrEmpty(organ) && organ != _stu.organ && (_class == null || organ != _class.organ))
                        {
                            return Json(new { message = "您所选的班级信息加载失败" });
                        }
                    }
                    var orders = new List<FeeOrder>();
                    var details = new List<FeeOrderDetail>();
                    // Entities are built only after every student has passed the checks above, so
                    // a rejected student means nothing is written.
                    foreach (string stu in students)
                    {
                        // wkey comes from the term, which was loaded under _wkey, so both values
                        // are equal.
                        Models.FeeOrder order = new Models.FeeOrder
                        {
                            id = Models.MyContext.NewId(),
                            wkey = term.wkey,
                            term = term.id,
                            organ = organ,
                            classes = classes,
                            student = stu,
                            paid = 0,
                            ispay = 0,
                            payid = "",
                            create = DateTools.GetUnix(),
                        };
                        foreach (var scale in scales)
                        {
                            Models.FeeOrderDetail detail = new Models.FeeOrderDetail
                            {
                                id = Models.MyContext.NewId(),
                                wkey = order.wkey,
                                term = order.term,
                                organ = order.organ,
                                student = order.student,
                                classes = order.classes,
                                feeorder = order.id,
                                feescale = scale.id,
                                feescalename = scale.name,
                                price = scale.price,
                                count = scale.count
                            };
                            // The amount is rounded to cents; for example, price 33.333 × count 3
                            // = 99.999 becomes 100.00.
                            detail.amount = Math.Round(detail.price * detail.count, 2);
                            detail.discountid = "";
                            detail.discount = 0;
                            detail.remark = "";
                            detail.begintime = "";
                            detail.endtime = "";
                            if (StringExtend.IsNotNullAndEmpty(scale.date))
                            {
                                // A date range is split on " - " into begintime and endtime. The
                                // monthly action later requires charge months to fall inside this
                                // range when both dates are 10 characters long.
                                var dates = scale.date.SplitBy(" - ");
                                detail.begintime = dates[0];
                                detail.endtime = dates[1];
                            }
                            // Uses the first discount for this student and scale that has state 3
                            // and times above 0. Without one, the discount stays 0.
                            var discount = db.Discount.Where(a => a.wkey == _wkey && a.student == detail.student && a.state == 3 && a.times > 0 && a.feescale == detail.feescale).FirstOrDefault();
                            if (discount != null)
                            {
                                // Mode 0 treats quotiety as a rate below 1. With 0.8, the remark
                                // is "8.0折", and an amount of 100 gets a discount of 100 − 0.8 ×
                                // 100 = 20. A rate of 0 or below waives the whole amount.
                                if (discount.mode == 0 && discount.quotiety < 1)
                                {
                                    detail.discountid = discount.id;
                                    if (discount.quotiety > 0)
                                    {
                                        detail.remark = (discount.quotiety * 10).ToString("F1") + "折";
                                        detail.discount = detail.amount - discount.quotiety * detail.price * detail.count;
                                    }
                                    else
                                    {
                                        detail.discount = detail.amount;
                                        detail.remark = "全免";
                                    }
                                }
                                else if (discount.mode == 1 && discount.quotiety >= 0 && discount.quotiety < scale.price)
                                {
                                    // Mode 1 treats quotiety as a unit price below the scale
                                    // price. With price 50, count 2 and quotiety 40, the discount
                                    // is 100 − 80 = 20.
                                    detail.discountid = discount.id;
                                    detail.discount = detail.amount - (discount.quotiety * detail.count);
                                    detail.remark = "折扣价：" + discount.quotiety.ToString("F2");
                                }
                                else if (discount.mode == 2 && discount.quotiety >= 0)
                                {
                                    // Mode 2 is a fixed reduction capped at the amount, so a
                                    // quotiety of 30 on an amount of 20 gives a discount of 20.
                                    detail.discountid = discount.id;
                                    detail.discount = discount.quotiety < detail.amount ? discount.quotiety : detail.amount;
                                    detail.remark = "减免：" + detail.discount.ToString("F2");
                                }
                                // The order's discount is the sum of its details' discounts; when
                                // no mode matched, the detail's discount of 0 is added.
                                order.discount += detail.discount;
                            }
                            details.Add(detail);
                        }
                        // The content field joins this order's scale names with "、"; filtering by
                        // feeorder keeps out other students' details held in the same list.
                        order.content = StringUtil.Join("、", details.Where(a => a.feeorder == order.id).Select(a => a.feescalename).ToArray());
                        order.fullprice = fullprice;
                        // New orders start with the monthly flag set.
                        order.monthly = 1;
                        orders.Add(order);
                    }
                    if (orders.Count > 0 && details.Count > 0)
                    {
                        db.AddRange(orders.ToArray());
                        db.AddRange(details.ToArray());
                        // All orders and details are committed together, and only a positive count
                        // is reported as saved.
                        if (db.SaveChanges() > 0)
                        {
                            if (string.IsNullOrEmpty(student))
                            {
                                return Json(new { success = true, message = "保存成功", data = "" });
                            }
                            else
                            {
                                // When a single student was named, the id of the first order is
                                // returned so the caller can open it.
                                return Json(new { success = true, message = "保存成功", data = orders[0].id });
                            }
                        }
                        else
                        {
                            return Json(new { message = "操作保存失败，请稍后再试" });
                        }
                    }
                    else
                    {
                        return Json(new { message = "暂无需要保存的内容，请重新选择" });
                    }
                }
                else
                {
                    return NoPermission(false);
                }
            }
            else
            {
                if (Permission("School_FeeOrder_Create", ""))
                {
                    var term = db.Term.Where(a => a.wkey == _wkey && a.state == 1).OrderByDescending(c => c.year).ThenByDescending(c => c.term).FirstOrDefault();
                    if (term == null || string.IsNullOrEmpty(term.name))
                    {
                        errorMsg = "暂未设置当前学期 <a href=\"/term\" style=\"color:#03A9F4;text-decoration:none\">立即设置</a>";
                        return View();
                    }
                    if (string.IsNullOrEmpty(student))
                    {
                        var classes = GetRequest("classes", "");
                        // In class mode, the class must exist under the wkey and have a name. Its
                        // organ and id prefill the form, and both dates default to today.
                        var _class = db.Classes.Where(a => a.wkey == _wkey && a.id == classes).FirstOrDefault();
                        if (_class == null || string.IsNullOrEmpty(_class.name))
                        {
                            errorMsg = "您所选的班级信息加载失败";
                        }
                        else
                        {
                            ViewBag.Organ = _class.organ;
                            ViewBag.Classes = _class.id;
                            ViewBag.Entrance = term.name + "/" + _class.name;
                            ViewBag.BeginTime = DateTools.Format("yyyy-MM-dd");
                            ViewBag.EndTime = DateTools.Format("yyyy-MM-dd");
                        }
                    }
                    else
                    {
                        var _student = db.Student.Where(a => a.wkey == _wkey && a.id == student).FirstOrDefault();
                        if (_student == null || string.IsNullOrEmpty(_student.name))
                        {
                            errorMsg = "所选学员无效";
                        }
                        else if (string.IsNullOrEmpty(_student.classes))
                        {
                            // A student with no class has not enrolled yet and is pointed to the
                            // retainer page instead.
                            errorMsg = "学员暂未入学，请使用 <a href=\"/retainer?student=" + student + "\" style=\"color:#03A9F4;text-decoration:none\">预缴费用</a>";
                        }
                        else
                        {
                            ViewBag.Organ = _student.organ;
                            ViewBag.Classes = _student.classes;
                            ViewBag.Student = _student.id;
                            ViewBag.StudentName = _student.name;
                            ViewBag.StudentShow = _student.name + (string.IsNullOrEmpty(_student.studentid) ? "" : (":" + _student.studentid));
                            ViewBag.Entrance = term.name;
                            ViewBag.BeginTime = DateTools.Format("yyyy-MM-dd");
                            ViewBag.EndTime = DateTools.Format("yyyy-MM-dd");
                            // When the student's class is found, its organ and name replace the
                            // student's organ and the bare term name.
                            var _class = db.Classes.Where(a => a.wkey == _wkey && a.id == _student.classes).FirstOrDefault();
                            if (_class != null && !string.IsNullOrEmpty(_class.name))
                            {
                                ViewBag.Organ = _class.organ;
                                ViewBag.Entrance = term.name + "/" + _class.name;
                            }
                            // Uses the student's latest entrance in the current term; its
                            // entertime is split on " - " or " 至 " into the default begin and end
                            // dates.
                            var entrance = db.Entrance.Where(a => a.wkey == _wkey && a.term == term.id && a.student == student).OrderByDescending(a => a.entertime).FirstOrDefault();
                            if (entrance != null && !string.IsNullOrEmpty(entrance.entertime))
                            {
                                var dates = entrance.entertime.SplitBy(" - ", " 至 ");
                                ViewBag.BeginTime = dates[0];
                                ViewBag.EndTime = dates[1];
                            }
                        }
                    }
                    return View("~/Views/charge/newfeeorder.cshtml");
                }
                else
                {
                    return NoPermission(false);
                }
            }
        }

    }
}
