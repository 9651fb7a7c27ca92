/*
 * Handles the school-administration requests for terms, class grades and staff, plus one request
 * that starts a payment. Each action reads the inherited `method` value and branches on it: "set"
 * creates or edits a row, "pager" returns one page of rows, "del" marks a row as deleted, "get"
 * returns one row, and any other value renders the view. Every query is filtered by `_wkey`, so
 * rows under another key behave as if they do not exist. Deletion never removes rows. It sets
 * `state` to -1 on terms and `del` to 1 on staff, and the listings skip those rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;

using Wlniao;
using Wlniao.WeAPP;
using Wlniao.Log;
using Wlniao.Data;
using Wlniao.i;

namespace App.Controllers
{
    public partial class appController : Wlniao.i.iController
    {
        /// <summary>
        /// 框架首页
        /// </summary>
        /// <returns></returns>
        public IActionResult index()
        {
            // The framework home page has no content of its own and redirects to /install.
            return Redirect("/install");
        }
        /// <summary>
        /// Manages terms through the `method` switch. A term's `state` is 2 when it is new, 1 when
        /// it is the current term, 0 after another term is activated, and -1 once deleted. Only
        /// "set", "use", "del" and the view check the School_Control_Term permission.
        /// </summary>
        public IActionResult term()
        {
            // Read once and shared by the set, use, del and get branches; in "set" an empty id
            // means a new term is created.
            string id = GetRequestNoSecurity("id");
            if (method == "set")
            {
                if (Permission("School_Control_Term"))
                {
                    int year = GetRequestInt("year");
                    int term = GetRequestInt("term");
                    string remarks = GetRequest("remarks");
                    // Years below 2000 and terms of zero or less are rejected, so a zero value for
                    // either field stops here before any lookup.
                    if (year < 2000)
                    {
                        return Json(new { message = "所属学年未选择，请选择" });
                    }
                    if (term <= 0)
                    {
                        return Json(new { message = "所属学期未选择，请选择" });
                    }
                    // The lookup runs only for a non-empty id and is scoped by `_wkey`, so an id
                    // under another key counts as not found.
                    var row = String.IsNullOrEmpty(id) ? null : db.Term.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                    if (row == null)
                    {
                        // A blank id creates a new row with state 2 and a Unix creation time. A
                        // non-empty id that matches nothing is rejected rather than turned into a
                        // new record.
                        if (String.IsNullOrEmpty(id))
                        {
                            row = new Models.Term()
                            {
                                wkey = _wkey,
                                state = 2,
                                create = DateTools.GetUnix()
                            };
                        }
                        else
                        {
                            return Json(new { message = "提交失败，要编辑的记录无效" });
                        }
                    }
                    row.year = year;
                    row.term = term;
                    row.remarks = remarks;
                    // A blank `row.id` is what separates a new row from an edited one. The id is
                    // assigned only here, just before Add, and existing rows go through Update
                    // instead.
                    if (String.IsNullOrEmpty(row.id))
                    {
                        row.id = Models.MyContext.NewId();
                        db.Add(row);
                    }
                    else
                    {
                        db.Update(row);
                    }
                    // Only a positive change count from SaveChanges is reported as success.
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { success = true, message = "提交成功，数据已更新" });
                    }
                    else
                    {
                        return Json(new { message = "提交失败，您的操作未保存" });
                    }
                }
                else
                {
                    return NoPermission(false);
                }
            }
            else if (method == "pager")
            {
                string key = GetRequest("key");
                Pager<object> pager = new Pager<object>()
                {
                    page = GetRequestInt("page"),
                    size = GetRequestInt("rows"),
                };
                try
                {
                    // `state >= 0` hides rows that the del branch has set to -1. A non-empty key
                    // also requires the remarks to contain it.
                    System.Linq.Expressions.Expression<System.Func<Models.Term, bool>> filter = c => c.wkey == _wkey && c.state >= 0;
                    if (!String.IsNullOrEmpty(key))
                    {
                        filter = filter.And(c => c.remarks.Contains(key));
                    }
                    // The total is counted with the same filter before paging. Rows are ordered by
                    // year and then term, both descending, and `(index - 1) * size` rows are
                    // skipped; for example, index 3 with size 20 skips 40 rows and takes the next
                    // 20.
                    pager.total = db.Term.Where(filter).Count();
                    pager.rows = new List<object>();
                    foreach (var row in db.Term.Where(filter).OrderByDescending(c => c.year).ThenByDescending(c => c.term).Skip((pager.index - 1) * pager.size).Take(pager.size))
                    {
                        pager.rows.Add(new
                        {
                            id = row.id,
                            year = row.year,
                            term = row.term,
                            state = row.state,
                            remarks = row.remarks,
                            create = DateTools.FormatUnix(row.create, "yyyy年MM月dd日"),
                        });
                    }
                }
                catch (System.Exception ex)
                {
                    // The error text is put on `pager.message` and the pager is still returned as
                    // JSON, so the client receives a message rather than an error status.
                    Loger.Error(ex.Message);
                    pager.message = ex.Message;
                }
                return Json(pager);
            }
            else if (method == "use")
            {
                if (Permission("School_Control_Term"))
                {
                    var row = db.Term.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                    if (row == null)
                    {
                        return Json(new { message = "要启用的记录无效" });
                    }
                    // The chosen row becomes 1, and every other row under this key with state
                    // above 0 (current or new) is set to 0. All of these changes are saved by one
                    // SaveChanges call, so after a successful call only the chosen row has state
                    // 1.
                    row.state = 1;
                    db.Update(row);
                    foreach (var other in db.Term.Where(a => a.wkey == _wkey && a.state > 0 && a.id != id))
                    {
                        other.state = 0;
                        db.Update(other);
                    }
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { success = true, message = "提交成功，已将此记录激活为当前学期" });
                    }
                    else
                    {
                        return Json(new { message = "提交失败，当前学期激活失败" });
                    }
                }
                else
                {
                    return NoPermission(false);
                }
            }
            else if (method == "del")
            {
                if (Permission("School_Control_Term"))
                {
                    var row = db.Term.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                    if (row == null)
                    {
                        return Json(new { message = "要删除的记录无效" });
                    }
                    // The current term cannot be deleted; another term has to be activated with
                    // "use" first.
                    if (row.state == 1)
                    {
                        return Json(new { message = "不能删除已激活的学期" });
                    }
                    // Deletion only sets state to -1, which the pager and list branches filter out
                    // with `state >= 0`.
                    row.state = -1;
                    db.Update(row);
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { success = true, message = "提交成功，记录已删除" });
                    }
                    else
                    {
                        return Json(new { message = "提交失败，记录未删除" });
                    }
                }
                else
                {
                    return NoPermission(false);
                }
            }
            else if (method == "get")
            {
                var data = db.Term.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                if (data == null)
                {
                    // A missing row returns an empty JSON string instead of a message object.
                    return JsonStr("");
                }
                else
                {
                    return Json(new { id = data.id, year = data.year, term = data.term, remarks = data.remarks, state = data.state });
                }
            }
            else if (method == "year")
            {
                List<Hashtable> list = new List<Hashtable>();
                // Builds seven year options, counting down from the current year plus 2 to the
                // current year minus 4; if the current year is Y, the options run from Y+2 down to
                // Y-4. The current year is sent as the default value.
                for (int i = DateTime.Now.Year + 2; i > DateTime.Now.Year - 5; i--)
                {
                    Hashtable year = new Hashtable();
                    year.Add("value", i.ToString());
                    year.Add("label", i.ToString() + "年");
                    list.Add(year);
                }
                return Json(new { list = list, value = DateTime.Now.Year.ToString() });
            }
            else if (method == "list")
            {
                // `current` stays an empty string when no listed row has state 1. Unlike the
                // pager, this branch returns every row that is not deleted, with no paging, and
                // includes `name`.
                string current = "";
                List<object> list = new List<object>();
                foreach (var row in db.Term.Where(a => a.wkey == _wkey && a.state >= 0).OrderByDescending(c => c.year).ThenByDescending(c => c.term))
                {
                    if (row.state == 1)
                    {
                        current = row.id;
                    }
                    list.Add(new
                    {
                        id = row.id,
                        name = row.name,
                        year = row.year,
                        term = row.term,
                        remarks = row.remarks,
                    });
                }
                return Json(new { list = list, value = current });
            }
            else if (Permission("School_Control_Term"))
            {
                return View();
            }
            else
            {
                return NoPermission(false);
            }
        }
        /// <summary>
        /// Assigns a grade to each class for each term, and lists a school's active classes
        /// together with grade choices and entrance counts for the current and previous terms.
        /// </summary>
        public IActionResult grade()
        {
            if (method == "set")
            {
                string term = GetRequest("term");
                string grade = GetRequest("grade");
                string classes = GetRequest("classes");
                if (String.IsNullOrEmpty(term))
                {
                    return Json(new { message = "所属学期未选择，请选择" });
                }
                if (String.IsNullOrEmpty(classes))
                {
                    return Json(new { message = "所属班级未选择，请选择" });
                }
                if (String.IsNullOrEmpty(grade))
                {
                    return Json(new { message = "所属年级未选择，请选择" });
                }

                // The class must exist under this key and have an organ. The permission check then
                // uses that organ with School_Control_School and `_sid`.
                var _classes = db.Classes.Where(a => a.wkey == _wkey && a.id == classes).FirstOrDefault();
                if (_classes == null || string.IsNullOrEmpty(_classes.organ))
                {
                    return Json(new { message = "所选班级无效，请重新选择" });
                }
                if (!PermissionOrgan(_classes.organ, "School_Control_School", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                if (string.IsNullOrEmpty(grade) || grade == "null")
                {
                    grade = "";
                }
                // Each class has at most one Grade row per term under a key. An existing row only
                // has its grade replaced; a new row copies its organ from the class.
                var row = db.Grade.Where(a => a.wkey == _wkey && a.classes == _classes.id && a.term == term).FirstOrDefault();
                if (row == null)
                {
                    db.Add(new Models.Grade
                    {
                        id = Models.MyContext.NewId(),
                        wkey = _wkey,
                        term = term,
                        organ = _classes.organ,
                        classes = _classes.id,
                        grade = grade,
                        create = DateTools.GetUnix()
                    });
                }
                else
                {
                    row.grade = grade;
                    db.Update(row);
                }
                if (db.SaveChanges() > 0)
                {
                    return Json(new { success = true, message = "提交成功，数据已更新" });
                }
                else
                {
                    return Json(new { message = "提交失败，您的操作未保存" });
                }
            }
            else if (method == "pager")
            {
                string key = GetRequest("key");
                string term = GetRequest("term");
                string school = GetRequest("school");
                Pager<object> pager = new Pager<object>()
                {
                    page = GetRequestInt("page"),
                    size = GetRequestInt("rows"),
                };
                // Both a school and a term are required. When either is missing, the pager is
                // returned with only a message.
                if (String.IsNullOrEmpty(school))
                {
                    pager.message = "请选择需要管理的校园";
                }
                else if (String.IsNullOrEmpty(term))
                {
                    pager.message = "请选择需要管理的学期";
                }
                else
                {
                    try
                    {
                        // Grade choices come from the "Grade" enum list; a missing term or an
                        // empty list ends the request with a message.
                        List<Wlniao.i.Enum> grades = Wlniao.i.Enum.GetList(icommon, "Grade");
                        var row_term = db.Term.Where(a => a.wkey == _wkey && a.id == term).FirstOrDefault();
                        if (row_term == null)
                        {
                            pager.message = "您选择的学期无效";
                        }
                        else if (grades == null || grades.Count == 0)
                        {
                            pager.message = "年级信息加载失败";
                        }
                        else
                        {
                            // Only classes with state 1 in the chosen school are listed, ordered
                            // by `sort` descending. ToList loads them before the per-class queries
                            // inside the loop run.
                            foreach (var row in db.Classes.Where(c => c.wkey == _wkey && c.organ == school && c.state == 1).OrderByDescending(c => c.sort).ToList())
                            {
                                List<Hashtable> list = new List<Hashtable>();
                                // Each class gets its own options: first "未开班" with the value
                                // "<classId>:null", then one option "<classId>:<key>" per grade;
                                // class c1 with grade key g3 gives "c1:g3".
                                Hashtable notOpened = new Hashtable();
                                notOpened.Add("value", row.id + ":null");
                                notOpened.Add("label", "未开班");
                                list.Add(notOpened);

                                foreach (var item in grades)
                                {
                                    Hashtable _item = new Hashtable();
                                    _item.Add("value", row.id + ":" + item.key);
                                    _item.Add("label", item.label);
                                    list.Add(_item);
                                }
                                var grade = db.Grade.Where(a => a.wkey == row.wkey && a.term == term && a.classes == row.id).FirstOrDefault();
                                // A previous record is looked up only when this term has a
                                // non-empty grade. It is the same class's grade row from another
                                // term created earlier, and OrderBy on create followed by
                                // LastOrDefault picks the newest of those.
                                var prev = grade == null || string.IsNullOrEmpty(grade.grade) ? null : db.Grade.Where(a => a.wkey == row.wkey && a.term != term && a.classes == row.id && a.create < grade.create).OrderBy(a=>a.create).LastOrDefault();
                                // The id uses the same "<classId>:<grade or null>" form as the
                                // options, so it equals one option's value. `pentrance` and `pcid`
                                // are empty strings when there is no usable previous record.
                                pager.rows.Add(new
                                {
                                    id = row.id + ":" + (grade == null || string.IsNullOrEmpty(grade.grade) ? "null" : grade.grade),
                                    term = row_term.name,
                                    classes = row.name,
                                    entrance = db.Entrance.Where(a => a.wkey == row.wkey && a.classes == row.id && a.term == term).Count(),
                                    cid = row.id,
                                    pentrance = prev == null || string.IsNullOrEmpty(prev.grade) ? "" : db.Entrance.Where(a => a.wkey == row.wkey && a.classes == prev.classes && a.term == prev.term).Count().ToString(),
                                    pcid = prev == null || string.IsNullOrEmpty(prev.grade) ? "" : prev.classes,
                                    grades = list,
                                    remarks = row.remarks,
                                });
                            }
                            // An empty result is reported as a message rather than as an empty
                            // list alone.
                            if (pager.rows.Count == 0)
                            {
                                pager.message = "未获取到可用的班级信息";
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Loger.Error(ex.Message);
                        pager.message = ex.Message;
                    }
                }
                return Json(pager);
            }
            else
            {
                return View();
            }
        }
        /// <summary>
        /// Lists, edits and deletes staff within a school. The permission checks run against the
        /// organ of the staff member being written or deleted.
        /// </summary>
        public IActionResult staff()
        {
            // This action reads the parameter "Id", while term reads "id".
            string Id = GetRequestNoSecurity("Id");
            if (method == "pager")
            {
                string key = GetRequest("key");
                string school = GetRequest("school");
                Pager<object> pager = new Pager<object>()
                {
                    page = GetRequestInt("page"),
                    size = GetRequestInt("rows"),
                };
                if (String.IsNullOrEmpty(school))
                {
                    pager.message = "请选择需要管理的校园";
                }
                else
                {
                    try
                    {
                        // The school's full name is resolved once and then compared with each
                        // row's organ below.
                        string rootOrgan = Wlniao.i.Organ.GetFullName(icommon, school);
                        // Only staff with del 0 who belong exactly to the chosen school are
                        // listed, optionally narrowed by a name substring and ordered by name.
                        System.Linq.Expressions.Expression<System.Func<Models.Staff, bool>> filter = c => c.wkey == _wkey && c.del == 0 && c.organ == school;
                        if (!String.IsNullOrEmpty(key))
                        {
                            filter = filter.And(c => c.name.Contains(key));
                        }
                        pager.total = db.Staff.Where(filter).Count();
                        pager.rows = new List<object>();
                        foreach (var m in db.Staff.Where(filter).OrderBy(c => c.name).Skip((pager.index - 1) * pager.size).Take(pager.size))
                        {
                            pager.rows.Add(new
                            {
                                id = m.id,
                                name = m.name,
                                avatar = m.avatar,
                                position = m.position,
                                sex = m.sex == 1 ? "男" : (m.sex == 2 ? "女" : "-"),
                                type = Wlniao.i.Enum.GetName(icommon, m.type),
                                organ = m.organ == rootOrgan ? school : Wlniao.i.Organ.GetFullName(icommon, m.organ)
                            });
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Loger.Error(ex.Message);
                        pager.message = ex.Message;
                    }
                }
                return Json(pager);
            }
            else if (method == "set")
            {
                string name = GetRequest("name");
                string position = GetRequest("position");
                string avatar = GetRequest("avatar");
                string sex = GetRequest("sex");
                string type = GetRequest("type");
                string organ = GetRequest("organ");
                if (String.IsNullOrEmpty(name))
                {
                    return Json(new { message = "名称不能为空，请填写" });
                }
                if (String.IsNullOrEmpty(sex))
                {
                    return Json(new { message = "教师性别未选择，请填选择" });
                }
                if (String.IsNullOrEmpty(type))
                {
                    return Json(new { message = "人员类型未选择，请选择" });
                }
                if (String.IsNullOrEmpty(organ))
                {
                    return Json(new { message = "所属校园未选择，请选择" });
                }
                // Permission is checked against the submitted organ before the row is loaded, so
                // an edit is authorised by the organ being written rather than the stored one.
                if (!PermissionOrgan(organ, "School_Control_School", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                // Creation and editing follow the same pattern as term "set": a blank Id makes a
                // new row with del 0, and an unknown Id is rejected.
                var row = String.IsNullOrEmpty(Id) ? null : db.Staff.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                if (row == null)
                {
                    if (String.IsNullOrEmpty(Id))
                    {
                        row = new Models.Staff()
                        {
                            wkey = _wkey,
                            del = 0,
                        };
                    }
                    else
                    {
                        return Json(new { message = "提交失败，要编辑的人员无效" });
                    }
                }
                row.name = name;
                row.position = position;
                row.avatar = avatar;
                // Convert.ToInt32 throws on a non-numeric sex value, and nothing in this branch
                // catches it.
                row.sex = System.Convert.ToInt32(sex);
                row.type = type;
                row.organ = organ;
                if (String.IsNullOrEmpty(row.id))
                {
                    row.id = Models.MyContext.NewId();
                    db.Add(row);
                }
                else
                {
                    db.Update(row);
                }
                if (db.SaveChanges() > 0)
                {
                    // After a successful save, the staff member's organ is stored in the
                    // select_organ cookie.
                    Response.Cookies.Append("select_organ", row.organ);
                    return Json(new { success = true, message = "提交成功，师资人员已更新" });
                }
                else
                {
                    return Json(new { message = "提交失败，您的操作未保存" });
                }
            }
            else if (method == "del")
            {
                var row = db.Staff.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                if (row == null)
                {
                    return Json(new { message = "要删除的人员信息无效" });
                }
                // Deletion is authorised against the organ stored on the row.
                if (!PermissionOrgan(row.organ, "School_Control_School", _sid))
                {
                    return Json(new { message = "您暂无进行当前操作的权限" });
                }
                // This is a soft delete: the pager keeps only rows with del 0, while "get" still
                // finds the row by Id.
                row.del = 1;
                db.Update(row);
                if (db.SaveChanges() > 0)
                {
                    return Json(new { success = true, message = "提交成功，记录已删除" });
                }
                else
                {
                    return Json(new { message = "提交失败，记录未删除" });
                }
            }
            else if (method == "get")
            {
                var data = db.Staff.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                if (data == null)
                {
                    return JsonStr("");
                }
                else
                {
                    return Json(new { id = data.id, name = data.name, avatar = data.avatar, position = data.position, sex = data.sex, type = data.type, organ = data.organ });
                }
            }
            else
            {
                return View();
            }
        }
        /// <summary>
        /// 系统配置
        /// </summary>
        /// <returns></returns>
        public IActionResult control()
        {
            return View();
        }

        /// <summary>
        /// Passes the key, the "from" value and the "fromid" value to Pay.ToPay. On success it
        /// returns the payment id, the payway, and a `paid` flag that is true when `paytime` is
        /// above zero; otherwise it returns only the message.
        /// </summary>
        public IActionResult topay()
        {
            string from = GetRequest("from");
            string fromid = GetRequest("fromid");
            var pay = Models.Pay.ToPay(_wkey, from, fromid, icommon);
            if (pay.success)
            {
                return Json(new { success = true, message = "success", id = pay.data.id, payway = pay.data.payway, paid = pay.data.paytime > 0 });
            }
            else
            {
                return Json(new { message = pay.message });
            }
        }

    }
}
