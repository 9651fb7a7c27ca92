/*
 * Serves the fee pages: charge lists students with money totals, and feescale edits, lists,
 * soft-deletes and fetches fee items. The method value picks the action, and a request with no
 * recognised method renders a view. Every query is limited to the current _wkey. Edits and deletes
 * check an organ-level permission before touching data. Paged lists return a Pager object as JSON,
 * filled with anonymous row objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Wlniao.i;



using Wlniao;
using Wlniao.Log;
using Wlniao.Data;

using Models;
using System.Linq.Expressions;
namespace App.Controllers
{
    //我的控制器
    public partial class appController : iController
    {
        /// <summary>
        /// 收费管理（列表页）
        /// </summary>
        public IActionResult charge()
        {
            // The pager needs either an organ or a class; a class selects the entrance-based
            // branch below and takes precedence over the organ.
            if (method == "pager")
            {
                var key = GetRequest("key", "");
                var organ = GetRequest("organ", "");
                var classes = GetRequest("classes", "");
                var withBalance = GetRequest("balance", "") == "true";
                if (string.IsNullOrEmpty(organ) && string.IsNullOrEmpty(classes))
                {
                    return Json(new q<string>("未指定要获取的Organ"));
                }
                var pager = new Pager<object>
                {
                    page = GetRequestInt("page"),
                    size = GetRequestInt("rows")
                };
                // A rows value of 0 means no page size was asked for, so the size becomes 100000
                // and in effect the whole list comes back on one page.
                if (GetRequestInt("rows") == 0)
                {
                    pager.size = 100000;
                }
                if (string.IsNullOrEmpty(classes))
                {
                    // Students with state 2 or above, or with del not 0, are left out; a key
                    // narrows the list to names containing it.
                    Expression<Func<Student, bool>> predicate = a => a.wkey == _wkey && a.organ == organ && a.state < 2 && a.del == 0;
                    if (!string.IsNullOrEmpty(key))
                    {
                        predicate = predicate.And(a => a.name.Contains(key));
                    }
                    var query = db.Student.Where(predicate);
                    // The page skips (index - 1) × size students, e.g. index 3 with size 20 skips
                    // 40, and the total is counted on the same unpaged query.
                    var rows = query.OrderByDescending(c => c.classes).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList();
                    pager.total = query.Count();
                    // Class names for the whole page come from one query, and students with no
                    // class are skipped so no empty id is looked up.
                    var _classids = (from a in rows where string.IsNullOrEmpty(a.classes) == false select a.classes).ToArray();
                    var _classes = db.Classes.Where(a => a.wkey == _wkey && _classids.Contains(a.id)).Select(a => new { id = a.id, name = a.name }).ToList();
                    foreach (var row in rows)
                    {
                        // Totals, per student, fullprice minus discount over paid orders billed
                        // monthly (ispay > 0 and monthly > 0).
                        var sum = db.FeeOrder.Where(a => a.wkey == _wkey && a.student == row.id && a.ispay > 0 && a.monthly > 0).Sum(a => a.fullprice - a.discount);
                        // Totals the monthly deduction amounts recorded against those same paid
                        // monthly orders, found by joining FeeOrderMonthly.orderid to FeeOrder.id.
                        var csum = db.FeeOrderMonthly.Join(db.FeeOrder, a => a.orderid, b => b.id, (a, b) => new { a, b }).Where(a => a.a.wkey == _wkey && a.b.wkey == _wkey && a.b.student == row.id && a.b.ispay > 0 && a.b.monthly > 0).Sum(a => a.a.amount);
                        // Retainer fees count only with ispay 1 and only when balance=true was
                        // asked for; otherwise the field is an empty string.
                        var rsum = withBalance ? db.RetainerFee.Where(a => a.student == row.id && a.ispay == 1 && a.wkey == _wkey).Sum(a => a.amount).ToString("F2") : "";//定金
                        var className = _classes.Where(a => a.id == row.classes).Select(a => a.name).FirstOrDefault();
                        // realy shows csum, and diaoy shows sum - csum, or "-" when sum is not
                        // positive or below csum; e.g. sum 3000 and csum 1200 give "1200.00" and
                        // "1800.00", while equal sums give "0.00".
                        pager.rows.Add(new
                        {
                            _id = row.id,
                            name = row.name,
                            studentname = row.name,
                            namepinying = row.pinying,
                            studentid = row.studentid,
                            classes = className,
                            realy = csum <= 0 ? "-" : csum.ToString("F2"),
                            diaoy = (sum <= 0 || sum < csum) ? "-" : (sum - csum).ToString("F2"),
                            dingjin = rsum
                        });
                    }
                }
                else
                {
                    // The class record is read once for its name; if it is missing, every row
                    // shows an empty class name.
                    var _classes = db.Classes.Where(a => a.wkey == _wkey && a.id == classes).FirstOrDefault();
                    IQueryable<Entrance> query;
                    if (string.IsNullOrEmpty(key))
                    {
                        // Entrance rows count only when the student's current class is the
                        // requested class; the key variant adds a name filter. This branch uses
                        // pager.skip and orders by entrance creation time, newest first.
                        query = from e in db.Entrance.Join(db.Student, e => e.student, s => s.id, (e, s) => new { e, s })
                                       where e.s.state < 2 && e.s.del == 0 && e.s.classes == e.e.classes && e.e.wkey == _wkey && e.e.classes == classes
                                       select e.e;
                    }
                    else
                    {
                        query = from e in db.Entrance.Join(db.Student, e => e.student, s => s.id, (e, s) => new { e, s })
                                       where e.s.state < 2 && e.s.del == 0 && e.s.classes == e.e.classes && e.e.wkey == _wkey && e.e.classes == classes && e.s.name.Contains(key)
                                       select e.e;
                    }
                    pager.total = query.Count();
                    var entrances = query.OrderByDescending(c => c.create).Skip(pager.skip).Take(pager.size).ToList();
                    foreach (var row in entrances)
                    {
                        // An entrance whose student row is gone still gets a line, built from a
                        // placeholder with the entrance's student id and empty name and number.
                        var student = db.Student.Where(a => a.wkey == _wkey && a.id == row.student).FirstOrDefault();
                        if (student == null)
                        {
                            student = new Models.Student
                            {
                                id = row.student,
                                name = "",
                                studentid = ""
                            };
                        }
                        // Same totals as the organ branch, keyed by the entrance's student id.
                        var sum = db.FeeOrder.Where(a => a.wkey == _wkey && a.student == row.student && a.ispay > 0 && a.monthly > 0).Sum(a => a.fullprice - a.discount);
                        var csum = db.FeeOrderMonthly.Join(db.FeeOrder, a => a.orderid, b => b.id, (a, b) => new { a, b }).Where(a => a.a.wkey == _wkey && a.b.wkey == _wkey && a.b.student == row.student && a.b.ispay > 0 && a.b.monthly > 0).Sum(a => a.a.amount);
                        var rsum = withBalance ? db.RetainerFee.Where(a => a.wkey == _wkey && a.student == row.student && a.ispay == 1).Sum(a => a.amount).ToString("F2") : "";//定金
                        pager.rows.Add(new
                        {
                            _id = student.id,
                            name = student.name,
                            studentname = student.name,
                            namepinying = student.pinying,
                            studentid = student.studentid,
                            classes = _classes == null ? "" : _classes.name,
                            realy = csum <= 0 ? "-" : csum.ToString("F2"),
                            diaoy = (sum <= 0 || sum < csum) ? "-" : (sum - csum).ToString("F2"),
                            dingjin = rsum
                        });
                    }
                }
                return Json(pager);
            }

            // The page view gets the configured label for the student number, with 学号 as the
            // default.
            this.ViewBag.Label_studentid = icommon.GetLabel("studentid", "学号");
            return View("~/Views/charge/charge.cshtml");
        }
        /// <summary>
        /// 缴费项目管理
        /// </summary>
        public IActionResult feescale()
        {
            // Id is read with GetRequestNoSecurity and serves set, del and get alike.
            var Id = GetRequestNoSecurity("Id", "");
            if (method == "set")
            {
                var feenumber = GetRequest("feenumber", "");
                var name = GetRequest("name", "");
                var product = GetRequest("product", "");
                var organ = GetRequest("organ", "");
                var price = GetRequest("price", "");
                double _price = 0;
                // Name, organ and a numeric price are checked before permission, so bad input is
                // reported even to users without editor rights.
                if (string.IsNullOrEmpty(name))
                {
                    return Json(new q<string>("缴费项目不能为空，请填写"));
                }
                if (string.IsNullOrEmpty(organ))
                {
                    return Json(new q<string>("所属校园未选择，请选择"));
                }
                if (!double.TryParse(price, out _price))
                {
                    return Json(new q<string>("单价金额格式不对"));
                }
                if (!PermissionOrgan(organ, "School_FeeScale_Editor", _sid))
                {
                    return Json(new q<string>( "您暂无进行当前操作的权限"));
                }
                // An empty Id creates a new item with state 1; an Id that matches nothing is an
                // error rather than a create, and an existing item cannot move to another organ.
                FeeScale model = string.IsNullOrEmpty(Id) ? null : db.FeeScale.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                if (model == null)
                {
                    if (string.IsNullOrEmpty(Id))
                    {
                        model = new FeeScale
                        {
                            wkey = _wkey,
                            state = 1
                        };
                    }
                    else
                    {
                        return Json(new q<string>("提交失败，要编辑的缴费项目无效"));
                    }
                }
                else if (model.organ != organ)
                {
                    return Json(new q<string>("提交失败，禁止修改所属校园"));
                }
                model.feenumber = feenumber;
                model.name = name;
                model.product = product;
                // The price string already passed TryParse above, so this conversion gets a
                // numeric value.
                model.price = System.Convert.ToDouble(price);
                model.organ = organ;
                // A new item gets its key here and is added; an existing one is updated in place.
                if (string.IsNullOrEmpty(model.id))
                {
                    model.id = MyContext.NewId();
                    db.Add(model);
                }
                else
                {
                    db.Update(model);
                }
                // Only when at least one row was written is the organ stored in the select_organ
                // cookie and success returned.
                if (db.SaveChanges() > 0)
                {
                    //记录组织ID到Cookie
                    Response.Cookies.Append("select_organ", model.organ);
                    return Json(new x<bool, string>(true, "提交成功，缴费项目已更新"));
                }
                return Json(new q<string>("提交失败，您的操作未保存"));
            }
            else if (method == "pager")
            {
                var key = GetRequest("key", "");
                var school = GetRequest("school", "");
                var pager = new Pager<object>
                {
                    page = GetRequestInt("page"),
                    size = GetRequestInt("rows")
                };
                // Without a school the pager returns empty with a message instead of listing every
                // organ.
                if (string.IsNullOrEmpty(school))
                {
                    pager.message = "请选择需要管理的校园";
                }
                else
                {
                    try
                    {
                        // Items with state -1 are soft-deleted and hidden; the rest are listed by
                        // name, so disabled items (state below 1 but not -1) still appear.
                        Expression<Func<FeeScale, bool>> predicate = c => c.wkey == _wkey && c.state != -1 && c.organ == school;
                        if (!string.IsNullOrEmpty(key))
                        {
                            predicate = predicate.And(c => c.name.Contains(key));
                        }
                        pager.total = db.FeeScale.Count(predicate);
                        pager.rows = new List<object>();
                        foreach (var row in db.FeeScale.Where(predicate).OrderBy(c => c.name).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList())
                        {
                            pager.rows.Add(new
                            {
                                Id = row.id,
                                feenumber = row.feenumber,
                                name = row.name,
                                product = row.product,
                                price = row.price.ToString("F2")
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        //列表获取操作异常日志，可根据实际需求调整
                        Wlniao.Log.Loger.Error(ex.Message);
                        // A query failure is logged and its message sent back inside the pager
                        // rather than thrown.
                        pager.message = ex.Message;
                    }
                }
                return Json(pager);
            }
            else if (method == "tree")
            {
                List<object> list = new List<object>();
                var organ = GetRequest("organ", "");
                // An empty organ yields an empty list, and the list is not paged; an exception is
                // logged and whatever rows were already added are returned.
                if (!string.IsNullOrEmpty(organ))
                {
                    try
                    {
                        foreach (var row in db.FeeScale.Where(c => c.wkey == _wkey && c.state != -1 && c.organ == organ).OrderBy(c => c.name).ToList())
                        {
                            list.Add(new
                            {
                                id = row.id,
                                name = row.name,
                                price = row.price.ToString("F2"),
                                remarks= row.remarks
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        Wlniao.Log.Loger.Error(ex.Message);
                    }
                }
                return Json(list);

            }
            else if (method == "del")
            {
                var model = db.FeeScale.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                if (model == null)
                {
                    return Json(new q<string>("要删除的缴费项目无效"));
                }
                else if (!PermissionOrgan(model.organ, "School_FeeScale_Delete", _sid))
                {
                    return Json(new q<string>( "您暂无进行当前操作的权限"));
                }
                // Deletion only sets state to -1, so the row stays for records that refer to it.
                model.state = -1;
                db.Update(model);
                if (db.SaveChanges() > 0)
                {
                    return Json(new x<bool, string>(true, "提交成功，缴费项目已删除"));
                }
                return Json(new q<string>("提交失败，缴费项目未删除"));
            }
            else if (method == "get")
            {
                var model = db.FeeScale.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                if (model == null)
                {
                    // An unknown Id answers with an empty string rather than an error object.
                    return JsonStr("");
                }
                else
                {
                    return Json(new { 
                        Id = model.id,
                        name = model.name,
                        feenumber = model.feenumber,
                        product = model.product,
                        price=model.price,
                        organ=model.organ
                    });
                }
            }
            else
            {
                // The page view needs the School_FeeScale permission; otherwise
                // NoPermission(false) is returned.
                if (this.Permission("School_FeeScale", ""))
                {
                    this.ViewBag.Label_feenumber = icommon.GetLabel("feenumber", "缴费代码");
                    return View("~/Views/charge/feescale.cshtml");
                }
                else
                {
                    return NoPermission(false);
                }
            }
        }
    }
}
