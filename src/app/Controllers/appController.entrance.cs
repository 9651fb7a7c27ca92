/*
 * Handles three admin actions in one partial controller: enrolling students into a class for a
 * term, maintaining classes, and maintaining questionnaires. Each action reads the inherited
 * `method` value and branches into JSON sub-operations ("set", "remove", "lock", "del", "get",
 * "query", "pager") or, when none match, returns its page view. Every database query is scoped by
 * the tenant key `_wkey`, and every write goes through the shared `db` context and is committed by
 * a single `SaveChanges` call. Deletes of classes and questionnaires only flag the row, while
 * enrollment records are removed outright unless they are locked.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Wlniao;
using Wlniao.Data;
using Wlniao.i;
using Wlniao.Log;
using Wlniao.WeAPP;
using Models;

namespace App.Controllers
{
    public partial class appController : iController
    {
        /// <summary>
        /// Enrollment endpoint; "set", "remove" and "lock" require the School_Student_Entrance
        /// organ permission, while "query", "pager" and the page view do not check it here.
        /// </summary>
        public IActionResult entrance()
        {
            if (method == "set")
            {
                if (PermissionOrgan("organs", "School_Student_Entrance"))
                {
                    // Student ids arrive comma-joined; empty segments are dropped, so an input of
                    // ",," yields zero ids and is rejected by the check below.
                    var ids = GetRequest("ids", "").Split(',', StringSplitOptions.RemoveEmptyEntries);
                    var term = GetRequest("term", "");
                    var classes = GetRequest("classes", "");
                    var entertime = GetRequest("entertime", "");
                    // Checks run in this order and the first failure is returned, so a request
                    // missing both term and ids reports only the term.
                    if (string.IsNullOrEmpty(term))
                    {
                        return Json(new { message = "当前学期未选择，请选择" });
                    }
                    if (string.IsNullOrEmpty(classes))
                    {
                        return Json(new { message = "就读班级未选择，请选择" });
                    }
                    if (ids.Length == 0)
                    {
                        return Json(new { message = "入学人员未选择，请选择" });
                    }
                    if (string.IsNullOrEmpty(entertime))
                    {
                        return Json(new { message = "就读时间未选择，请选择" });
                    }
                    // The term must belong to the current tenant; the class is looked up only once
                    // a term exists, which avoids dereferencing a null `_term`.
                    var _term = db.Term.Where(a => a.wkey == _wkey && a.id == term).FirstOrDefault();
                    var _classes = _term == null ? null : db.Classes.Where(a => a.wkey == _term.wkey && a.id == classes).FirstOrDefault();
                    // A term counts as usable only when its state is non-negative and its year is
                    // set; negative state is treated as removed.
                    if (_term == null || _term.state < 0 || _term.year == 0)
                    {
                        return Json(new { message = "您选择的学期无效，请重新选择" });
                    }
                    if (_classes == null || string.IsNullOrEmpty(_classes.name))
                    {
                        return Json(new { message = "您选择的班级无效，请重新选择" });
                    }
                    // Loads in one query every existing enrollment for these students in this
                    // term, so the loop below matches in memory rather than querying per student.
                    var eis = db.Entrance.Where(a => a.wkey == _term.wkey && a.term == _term.id && ids.Contains(a.student)).ToList();
                    foreach (var _id in ids)
                    {
                        var ei = eis.Where(a => a.student == _id).FirstOrDefault();
                        // No record yet, or a record at a different organ, produces a new
                        // enrollment; e.g. a student enrolled at organ A who is now placed in a
                        // class of organ B gets a second row for the same term.
                        if (ei == null || ei.organ != _classes.organ)
                        {
                            ei = new Entrance()
                            {
                                wkey = _term.wkey,
                                id = MyContext.NewId(),
                                term = _term.id,
                                organ = _classes.organ,
                                classes = _classes.id,
                                student = _id,
                                entertime = entertime,
                                create = DateTools.GetUnix(),
                                islock = 0
                            };
                            db.Add(ei);
                        }
                        else if (ei.islock == 0 && ei.classes == _classes.id)
                        {
                            // Same organ, same class and unlocked: only the entry time is
                            // refreshed, and no new row is created.
                            ei.entertime = entertime;
                            db.Update(ei);
                        }
                        else
                        {
                            // Remaining cases are a locked record or an unlocked record in another
                            // class of the same organ; the loop returns before `SaveChanges`, so
                            // nothing from this request is committed.
                            var studentname = db.Student.Where(a => a.wkey == _wkey && a.id == _id).Select(a => a.name).FirstOrDefault();
                            if (ei.islock > 0)
                            {
                                return Json(new { message = "学员 " + studentname + " 当前学期入学记录已上锁，禁止编辑" });
                            }
                            else
                            {
                                return Json(new { message = "学员 " + studentname + " 已入学本园的其他班级，如需修改请先从列表中移除" });
                            }
                        }
                    }
                    // After all enrollments pass, each selected student's current class and state
                    // are synced to the target class.
                    var students = db.Student.Where(a => a.wkey == _term.wkey && ids.Contains(a.id)).ToList();
                    foreach (var student in students)
                    {
                        // Students already in this class with state 1 or above are left untouched
                        // and are not marked for update.
                        if (student.classes != _classes.id || student.state < 1)
                        {
                            // States below 3 are forced to 1; a student with state 3 or higher
                            // moves class but keeps that state, e.g. state 0 becomes 1, while
                            // state 4 stays 4.
                            if (student.state < 3)
                            {
                                student.state = 1;
                            }
                            student.classes = _classes.id;
                            db.Update(student);
                        }
                    }
                    // Adds and updates from both loops are committed together; a count of zero is
                    // reported as failure.
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { success = true, message = "提交成功，入学信息已保存" });
                    }
                    else
                    {
                        return Json(new { message = "提交失败，请稍后再试" });
                    }
                }
                return NoPermission(fullscreen: false);
            }
            else if (method == "remove")
            {
                if (PermissionOrgan("organs", "School_Student_Entrance"))
                {
                    var Id = GetRequest("Id", "");
                    // The record id comes from the "Id" parameter, with a capital I, unlike "id"
                    // in the lock branch.
                    var info = db.Entrance.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                    if (info == null)
                    {
                        return Json(new { message = "要移除的记录无效" });
                    }
                    else if (info.islock > 0)
                    {
                        return Json(new { message = "记录已上锁，禁止移除" });
                    }
                    // Removal deletes the row; it is blocked only for locked records.
                    db.Remove(info);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { success = true, message = "提交成功，记录已移除" });
                    }
                    else
                    {
                        return Json(new { message = "提交失败，记录未移除" });
                    }
                }
                return NoPermission(fullscreen: false);
            }
            else if (method == "lock")
            {
                // Locking is one-way within this controller: no branch clears `islock`, and once
                // set it blocks editing through "set" and deletion through "remove".
                if (!PermissionOrgan("organs", "School_Student_Entrance"))
                {
                    return NoPermission(fullscreen: false);
                }
                var id = GetRequest("id");
                var record = db.Entrance.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                if (record == null)
                {
                    return Json(new { message = "要操作的记录无效" });
                }
                if (record.islock > 0)
                {
                    return Json(new { message = "此记录已上锁，请勿重复操作" });
                }
                record.islock = 1;
                db.Update(record);
                if (db.SaveChanges() > 0)
                {
                    return Json(new { success = true, message = "提交成功，记录已上锁" });
                }
                return Json(new { message = "提交失败，记录未上锁" });
            }
            else if (method == "query")
            {
                // Returns a flat option list of students for a picker; an empty organ yields an
                // empty array instead of an error.
                var Result = new List<object>();
                var organ = GetRequest("organ");
                if (string.IsNullOrEmpty(organ))
                {
                    return Json(Result);
                }
                // Only students with state below 3 and not flagged deleted are offered; the query
                // is enumerated directly as the loop runs.
                var users = db.Student.Where(a => a.wkey == _wkey && a.organ == organ && a.state < 3 && a.del == 0);
                foreach (var user in users)
                {
                    Result.Add(new
                    {
                        value = user.id,
                        text = user.name,
                        code = user.pinying,
                        lable = user.studentid
                    });
                }
                return Json(Result);
            }
            else if (method == "pager")
            {
                // Lists enrollments for one term, filtered by class when one is given and
                // otherwise by organ.
                var key = GetRequest("key");
                var term = GetRequest("term");
                var organ = GetRequest("organ");
                var classes = GetRequest("classes");
                var pager = new Pager<object>
                {
                    page = GetRequestInt("page"),
                    size = GetRequestInt("rows")
                };
                // Either organ or class is required; without both, an empty pager is returned
                // carrying only a message.
                if (string.IsNullOrEmpty(organ) && string.IsNullOrEmpty(classes))
                {
                    pager.message = "请先选择要管理的校园或班级";
                }
                else
                {
                    try
                    {
                        // The term filter always applies, so an empty term matches only
                        // enrollments whose term value equals that same request value.
                        Expression<Func<Entrance, bool>> exp = c => c.wkey == _wkey && c.term == term;
                        // A non-empty class takes precedence, and the organ is then ignored.
                        if (string.IsNullOrEmpty(classes))
                        {
                            exp = exp.And(c => c.organ == organ);
                        }
                        else
                        {
                            exp = exp.And(c => c.classes == classes);
                        }
                        // Joins each enrollment to its student row, so enrollments whose student
                        // is missing or flagged deleted drop out of both the total and the page.
                        var query = db.Entrance.Where(exp).Join(db.Student, a => a.student, b => b.id, (a, b) => new
                        {
                            a.id,
                            a.entertime,
                            a.islock,
                            b.name,
                            b.studentid,
                            b.state,
                            b.del,
                        }).Where(a => a.del == 0);
                        // The search key matches a substring of the student name only.
                        if (!string.IsNullOrEmpty(key))
                        {
                            query = query.Where(a => a.name.Contains(key));
                        }
                        pager.total = query.Count();
                        // Sorted by student state, then newest entry time first; `entertime` is
                        // the value stored by "set". Paging skips (index-1)*size rows, e.g. index
                        // 3 with size 20 skips 40.
                        var list = query.OrderBy(c => c.state).ThenByDescending(c => c.entertime).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList();
                        foreach (var c in list)
                        {
                            pager.rows.Add(new
                            {
                                id = c.id,
                                name = c.name,
                                studentid = c.studentid,
                                entertime = c.entertime,
                                state = c.state,
                                islock = c.islock
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Query errors are logged, and their message is also returned to the
                        // client in the pager.
                        Loger.Error(ex.Message);
                        pager.message = ex.Message;
                    }
                }
                return Json(pager);
            }
            else
            {
                // Default branch: renders the page with the configurable student-number label,
                // falling back to the built-in default text.
                ViewBag.Label_studentid = icommon.GetLabel("studentid", "学号");
                return View("~/Views/school/entrance.cshtml");
            }
        }
        /// <summary>
        /// Class endpoint; permission is checked per organ in "set" and "del", but not in "pager"
        /// or "get".
        /// </summary>
        public IActionResult classes()
        {
            // The id is read once for all branches: an empty id in "set" means create, and "del"
            // and "get" use it to look up the class.
            var id = GetRequestNoSecurity("id");
            if (method == "pager")
            {
                var key = GetRequest("key");
                var school = GetRequest("school", "");
                var pager = new Pager<object>
                {
                    page = GetRequestInt("page"),
                    size = GetRequestInt("rows")
                };
                // A school must be chosen before classes are listed; otherwise only a message is
                // returned.
                if (string.IsNullOrEmpty(school))
                {
                    pager.message = "请选择需要管理的校园";
                }
                else
                {
                    try
                    {
                        var school_name = Organ.GetFullName(icommon, school);
                        // `state >= 0` hides classes soft-deleted by "del", which sets state to
                        // -1.
                        Expression<Func<Classes, bool>> exp = c => c.wkey == _wkey && c.state >= 0;
                        if (string.IsNullOrEmpty(school))
                        {
                            exp = c => false;
                        }
                        else
                        {
                            exp = exp.And(c => c.organ == school);
                        }
                        if (!string.IsNullOrEmpty(key))
                        {
                            exp = exp.And(c => c.name.Contains(key));
                        }
                        pager.total = db.Classes.Where(exp).Count();
                        pager.rows = new List<object>();
                        // Sorted by state, then higher `sort` first, then name, and paged the same
                        // way as the enrollment list.
                        var list = db.Classes.Where(exp).OrderBy(c => c.state).ThenByDescending(c => c.sort).ThenBy(c => c.name).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList();
                        foreach (var c in list)
                        {
                            // A `sort` of zero is sent as an empty string so the grid shows a
                            // blank cell.
                            pager.rows.Add(new
                            {
                                id = c.id,
                                name = c.name,
                                organ = c.organ == school_name ? school : Organ.GetFullName(icommon, c.organ),
                                state = c.state,
                                sort = c.sort > 0 ? c.sort.ToString() : "",
                                remarks = c.remarks
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        Loger.Error(ex.Message);
                        pager.message = ex.Message;
                    }
                }
                return Json(pager);
            }
            else if (method == "set")
            {
                var name = GetRequest("name");
                var organ = GetRequest("organ");
                if (string.IsNullOrEmpty(name))
                {
                    return Json(new { message = "名称不能为空，请填写" });
                }
                if (string.IsNullOrEmpty(organ))
                {
                    return Json(new { message = "所属校园未选择，请选择" });
                }
                // Permission is checked against the submitted organ together with `_sid` before
                // any lookup.
                if (!PermissionOrgan(organ, "School_Control_School", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                // An id that is given but not found is rejected rather than creating a new class,
                // so a stale id cannot quietly insert a duplicate.
                var model = string.IsNullOrEmpty(id) ? null : db.Classes.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                if (model == null)
                {
                    if (string.IsNullOrEmpty(id))
                    {
                        model = new Classes()
                        {
                            wkey = _wkey,
                            organ = organ,
                            grade = "",
                            state = 0
                        };
                    }
                    else
                    {
                        return Json(new { message = "提交失败，要编辑的班级无效" });
                    }
                }
                else if (model.organ != organ)
                {
                    // The owning organ is fixed once created; an edit that names a different organ
                    // is refused.
                    return Json(new { message = "提交失败，禁止修改班级所属校园" });
                }
                model.name = name;
                model.state = GetRequestInt("state");
                model.sort = GetRequestInt("sort");
                model.remarks = GetRequest("remarks");
                // New classes have no id until this point, which is how create is told apart from
                // update.
                if (string.IsNullOrEmpty(model.id))
                {
                    model.id = MyContext.NewId();
                    db.Add(model);
                }
                else
                {
                    db.Update(model);
                }
                if (db.SaveChanges() > 0)
                {
                    if (!string.IsNullOrEmpty(model.organ))
                    {
                        // On success the organ is remembered in a cookie, presumably so the page
                        // can preselect it next time.
                        Response.Cookies.Append("select_organ", model.organ);
                    }
                    return Json(new { success = true, message = "提交成功，班级信息已更新" });
                }
                else
                {
                    return Json(new { message = "提交失败，您的操作未保存" });
                }
            }
            else if (method == "del")
            {
                var model = db.Classes.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                if (model == null)
                {
                    return Json(new { message = "要删除的班级无效" });
                }
                if (!PermissionOrgan(model.organ, "School_Control_School", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                // Soft delete: the row stays in the database with state -1 and is excluded from
                // "pager" by its state filter.
                model.state = -1;
                db.Update(model);
                if (db.SaveChanges() > 0)
                {
                    return Json(new { success = true, message = "提交成功，班级信息已删除" });
                }
                else
                {
                    return Json(new { message = "提交失败，班级未删除" });
                }
            }
            else if (method == "get")
            {
                // Lookup by id within the tenant only, with no state check, so a soft-deleted
                // class can still be fetched; a miss returns an empty JSON string.
                var model = db.Classes.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                if (model == null)
                {
                    return JsonStr("");
                }
                else
                {
                    return Json(new
                    {
                        id = model.id,
                        name = model.name,
                        organ = model.organ,
                        state = model.state,
                        sort = model.sort > 0 ? model.sort.ToString() : "",
                        remarks = model.remarks
                    });
                }
            }
            return View("~/Views/school/classes.cshtml");
        }
        /// <summary>
        /// Questionnaire endpoint; "set" and "del" require the School_Questionary_Editor
        /// permission, while "get", "pager" and the view do not check it.
        /// </summary>
        public IActionResult questionary()
        {
            if (method == "set")
            {
                if (Permission("School_Questionary_Editor"))
                {
                    var id = GetRequest("id");
                    var name = GetRequest("name");
                    if (string.IsNullOrEmpty(name))
                    {
                        return Json(new { message = "问卷名称不能为空，请填写" });
                    }
                    // As with classes, a non-empty id must match an existing questionnaire, and an
                    // empty id creates a new one.
                    var model = string.IsNullOrEmpty(id) ? null : db.Questionary.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                    if (model == null)
                    {
                        if (string.IsNullOrEmpty(id))
                        {
                            // Creation time is stamped only for new rows; later edits keep the
                            // original value, and that value drives the list order.
                            model = new Questionary()
                            {
                                wkey = _wkey,
                                isdel = 0,
                                create = DateTools.GetUnix(),
                            };
                        }
                        else
                        {
                            return Json(new { message = "提交失败，要编辑的记录无效" });
                        }
                    }
                    model.name = name;
                    model.outline = GetRequest("outline");
                    model.categories = GetRequest("categories");
                    // The id is generated only when the row is saved, so an empty id marks an
                    // insert.
                    if (string.IsNullOrEmpty(model.id))
                    {
                        model.id = MyContext.NewId();
                        db.Add(model);
                    }
                    else
                    {
                        db.Update(model);
                    }
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { success = true, message = "提交成功，操作已保存" });
                    }
                    else
                    {
                        return Json(new { message = "提交失败，您的操作未保存" });
                    }
                }
                return NoPermission(fullscreen: false);
            }
            else if (method == "del")
            {
                if (Permission("School_Questionary_Editor"))
                {
                    var id = GetRequest("id");
                    var model = db.Questionary.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                    if (model == null)
                    {
                        return Json(new { success = true, message = "要删除的记录无效" });
                    }
                    // Soft delete via `isdel`, which the pager's `isdel == 0` filter hides; a
                    // missing record returns a message flagged as success.
                    model.isdel = 1;
                    db.Update(model);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { success = true, message = "提交成功，记录已删除" });
                    }
                    else
                    {
                        return Json(new { message = "提交失败，记录未删除" });
                    }
                }
                return NoPermission(fullscreen: false);
            }
            else if (method == "get")
            {
                var id = GetRequest("id");
                // Fetch by id within the tenant only, with no `isdel` check; a miss returns an
                // empty JSON string.
                var model = db.Questionary.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                if (model == null)
                {
                    return JsonStr("");
                }
                else
                {
                    return Json(new
                    {
                        id = model.id,
                        name = model.name,
                        outline = model.outline,
                        categories = model.categories
                    });
                }
            }
            else if (method == "pager")
            {
                var key = GetRequest("key");
                var pager = new Pager<object>
                {
                    page = GetRequestInt("page"),
                    size = GetRequestInt("rows")
                };
                // Lists live questionnaires only, optionally filtered by a substring of the name.
                Expression<Func<Questionary, bool>> exp = a => a.wkey == _wkey && a.isdel == 0;
                if (!string.IsNullOrEmpty(key))
                {
                    exp = exp.And(a => a.name.Contains(key));
                }
                var query = db.Questionary.Where(exp);
                pager.total = query.Count();
                // Newest first by creation time, with the Unix timestamp formatted as a date for
                // display.
                foreach (var m in query.OrderByDescending(c => c.create).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList())
                {
                    pager.rows.Add(new
                    {
                        id = m.id,
                        name = m.name,
                        outline = m.outline,
                        categories = m.categories,
                        create = DateTools.FormatUnix(m.create, "yyyy-MM-dd"),
                    });
                }
                return Json(pager);
            }
            // Default branch renders the questionnaire management page.
            return View("~/Views/survey/questionary.cshtml");
        }
    }
}
