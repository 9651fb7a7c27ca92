/*
 * Manages student records through one action that branches on the method request value. "set"
 * creates or edits a student, "entrance" enrolls the selected students in a class for the active
 * term, "stop", "out" and "end" set the state and clear the class, "del" marks a student deleted,
 * and "lock" toggles the lock flag. "pager" lists one school's students and "get" returns one
 * student for editing; with no matching method, the student page is rendered. The islock flag
 * limits "set" to changing remarks and blocks "del", and the state written by the other branches
 * is what pager's state filter matches.
 */
using Models;
using System;
using System.Dynamic;
using System.Linq;
using Wlniao;
using Wlniao.Data;
using Wlniao.Text;
using Wlniao.Log;
using Wlniao.i;
using Wlniao.Caching;
using Wlniao.WeAPP;
using Wlniao.WeAPP.KFAPI;
using Wlniao.WeAPP.KFAPI.SYS;
using Wlniao.WeAPP.KFAPI.USERDATA;
using Wlniao.WeAPP.KFAPI.PUSHMESSAGE;
using Wlniao.WeAPP.KFAPI.MEDIA;
using Microsoft.AspNetCore.Mvc;

namespace App.Controllers
{
    public partial class appController : iController
    {
        #region 学员管理
        public IActionResult student()
        {
            // Id is read once and used as the target by set, stop, out, end, del, lock and get.
            var Id = GetRequestNoSecurity("Id","");
            if (method == "set")
            {
                // The editor right is checked against "organs" rather than against the organ of
                // the student being edited.
                if (!PermissionOrgan("organs", "School_Student_Editor"))
                {
                    return NoPermission(false);
                }
                #region set
                // Every field arrives as a string; sex is converted to an integer only when it is
                // saved.
                var name = GetRequest("name","");                            //    姓名
                var sex = GetRequest("sex","");                                 //    性别
                var organ = GetRequest("organ","");                          //    所属园区
                var Idnumber = GetRequest("idnumber","");              //    身份证号码
                var Studentid = GetRequest("studentid","");               //    学号
                var relationship1 = GetRequest("relationship1","");            //    家长1关系
                var parentname1 = GetRequest("parentname1","");            //    家长1姓名
                var telnumber1 = GetRequest("telnumber1","");              //    家长1联系电话
                var relationship2 = GetRequest("relationship2","");            //    家长2关系
                var parentname2 = GetRequest("parentname2","");            //    家长2姓名
                var telnumber2 = GetRequest("telnumber2","");              //    家长2联系电话
                var remarks = GetRequest("remarks","");                   //    备注说明

                // Name, id number, organ and student number are required in that order, and the
                // first one missing decides the message.
                if (string.IsNullOrEmpty(name))
                {
                    return Json(new { 
                        message = "姓名不能为空，请填写" 
                    });
                }

                if (string.IsNullOrEmpty(Idnumber))
                {
                    return Json(new { 
                        message = "证件号不能为空，请填写" 
                    });
                }

                if (string.IsNullOrEmpty(organ))
                {
                    return Json(new { 
                        message = "校园未选择，请选择" 
                    });
                }

                if (string.IsNullOrEmpty(Studentid))
                {
                    // The student number's display label comes from icommon, with "学号" as the
                    // fallback text.
                    return Json(new { 
                        message = icommon.GetLabel("studentid", "学号") + "不能为空，请填写" 
                    });
                }


                // Parent phone numbers are optional and are checked as mobile numbers only when
                // filled; the message names the stated relationship, or "家长一" when none is given.
                if (!string.IsNullOrEmpty(telnumber1) && !StringUtil.IsMobile(telnumber1))
                {
                    return Json(new { 
                        message = (string.IsNullOrEmpty(relationship1) ? "家长一" : relationship1) + "的手机号码格式错误，请返回修改" 
                    });
                }

                if (!string.IsNullOrEmpty(telnumber2) && !StringUtil.IsMobile(telnumber2))
                {
                    return Json(new { 
                        message = (string.IsNullOrEmpty(relationship2) ? "家长二" : relationship2) + "的手机号码格式错误，请返回修改" 
                    });
                }
 
                // An empty Id means a new student; an Id that does not match a student in this
                // wkey is rejected instead of creating a new record.
                var model = string.IsNullOrEmpty(Id) ? null : db.Student.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                if (model == null)
                { 
                    if(string.IsNullOrEmpty(Id))
                    {
                        // A new record starts unlocked, not deleted, with an empty name and
                        // pinying, so the name-change test below always produces a pinying for it.
                        model = new Models.Student();
                        model.wkey = _wkey;
                        model.islock = 0;
                        model.del = 0;
                        model.name = "";
                        model.pinying = "";
                    }
                    else
                    {
                        return Json(new { 
                            message = "提交失败，要编辑的记录无效" 
                        });
                    }
                }
                // A locked student keeps every field below unchanged, and only the remarks at the
                // end of this block are still updated.
                if (model.islock == 0)
                { 
                    // Values are trimmed before the name comparison, so resubmitting " Wang " for
                    // a stored "Wang" counts as no change and leaves pinying as it is.
                    name = name.Trim();
                    telnumber1 = telnumber1.Trim();
                    telnumber2 = telnumber2.Trim();
                    parentname1 = parentname1.Trim();
                    parentname2 = parentname2.Trim();
                    Studentid = Studentid.Trim();
                    try
                    {
                        // Pinying is rebuilt only when the name changed and the GB2312 encoding is
                        // available; it is stored as the spell form, a colon and the upper-cased
                        // split form. Any exception is swallowed, which keeps the old pinying.
                        if (model.name != name && Encoding.GB2312 != null)
                        {
                            var pinying = StringUtil.Chs2PinyinSpell(name);
                            var split = StringUtil.Chs2PinyinSplit(name);
                            model.pinying = pinying + ":" + split.ToUpper();
                        }
                    }
                    catch
                    { }
                    model.name = name;
                    model.sex = System.Convert.ToInt32(sex);
                    model.idnumber = Idnumber;
                    // An 18-character id number whose first 17 characters are digits provides the
                    // birth date. The characters at index 6 to 13 that read 20150309 give year
                    // 2015, month 3 and day 9. Other id numbers leave the birthday fields as they
                    // were.
                    if (Idnumber.Length == 18 && StringUtil.IsNumber(Idnumber.Substring(0, 17)))
                    {
                        model.birthdayyear = System.Convert.ToInt32(Idnumber.Substring(6, 4));
                        model.birthdaymonth = System.Convert.ToInt32(Idnumber.Substring(10, 2));
                        model.birthdayday = System.Convert.ToInt32(Idnumber.Substring(12, 2));
                    }
                    model.relationship1 = relationship1;
                    model.parentname1 = parentname1;
                    model.telnumber1 = telnumber1;
                    model.relationship2 = relationship2;
                    model.parentname2 = parentname2;
                    model.telnumber2 = telnumber2;
                    model.organ = organ;
                    model.studentid = Studentid;
                }
                model.remarks = remarks;
                // A record that has no id yet gets a new one and is added; otherwise the loaded
                // record is updated.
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
                    //保存select_organ记录，方便下次录入
                    this.Response.Cookies.Append("select_organ", model.organ);
                    return Json(new { 
                        success = true, 
                        message = "提交成功，学员已更新" 
                    });
                }
                else
                {
                    return Json(new { 
                        message = "提交失败，您的操作未保存" 
                    });
                }
                #endregion
            }
            else if (method == "entrance")
            {
                if (!PermissionOrgan("organs", "School_Student_Entrance"))
                {
                    return NoPermission(false);
                }
                #region entrance
                // The comma-separated ids drop empty entries, so "a,,b," becomes a and b.
                var ids = GetRequest("ids", "").Split(',', StringSplitOptions.RemoveEmptyEntries);
                // The active term is the first term in this wkey with state 1, and without one,
                // enrollment is refused.
                var term = db.Term.Where(a => a.wkey == _wkey && a.state == 1).Select(a => a.id).FirstOrDefault();
                var classes = GetRequest("classes", "");
                var entertime = GetRequest("entertime", "");
                if (string.IsNullOrEmpty(term))
                {
                    return Json(new { 
                        message = "当前学期未选择，请选择" 
                    });
                }
                if (ids.Length == 0)
                {
                    return Json(new { 
                        message = "入学人员未选择，请选择" 
                    });
                }
                if (string.IsNullOrEmpty(classes))
                {
                    return Json(new { 
                        message = "入学班级未选择，请选择" 
                    });
                }
                if (string.IsNullOrEmpty(entertime))
                {
                    return Json(new { 
                        message = "入学时间未选择，请选择" 
                    });
                }
                // The class must exist in this wkey and have an organ, because that organ is
                // copied onto each new entrance record.
                var _classes = db.Classes.Where(a => a.wkey == _wkey && a.id == classes).FirstOrDefault();
                if (_classes == null || string.IsNullOrEmpty(_classes.organ))
                {
                    return Json(new { 
                        message = "您选择的班级无效，请重新选择" 
                    });
                }

                // This query of the term's existing entrances for the chosen students runs when it
                // is filtered per student below.
                var list = db.Entrance.Where(a => a.wkey == _classes.wkey && a.term == term && ids.Contains(a.student));
                // Any invalid student or class conflict returns before SaveChanges, so changes
                // already made to earlier students in the loop are not saved either.
                foreach (var id in ids)
                {
                    var student = db.Student.Where(a => a.wkey == _classes.wkey && a.id == id).FirstOrDefault();
                    if (student == null)
                    {
                        return Json(new { 
                            message = "您选择了无效学员，请重新选择" 
                        });
                    }
                    var entrance = list.Where(a => a.student == id).FirstOrDefault();
                    // A new entrance is added when the student has none this term or is in state
                    // 2, so a transferred-out student re-enrolls with a fresh entrance record.
                    if (entrance == null || student.state == 2)
                    {
                        entrance = new Models.Entrance();
                        entrance.id = MyContext.NewId();
                        entrance.wkey = student.wkey;
                        entrance.student = student.id;
                        entrance.term = term;
                        entrance.classes = _classes.id;
                        entrance.organ = _classes.organ;
                        entrance.entertime = entertime;
                        entrance.islock = 0;
                        entrance.create = DateTools.GetUnix();
                        student.state = 1;
                        student.classes = _classes.id;
                        db.Update(student);
                        db.Add(entrance);
                    }
                    else if (entrance.classes == _classes.id)
                    {
                        student.state = 1;
                        student.classes = _classes.id;
                        db.Update(student);
                    }
                    else
                    {
                        return Json(new { 
                            message = "学员 " + student.name + " 已入学本园的其他班级，如需修改请先从列表中移除" 
                        });
                    }
                }
                if (db.SaveChanges() > 0)
                {
                    return Json(new { 
                        success = true, 
                        message = "提交成功，入学信息已保存" 
                    });
                }
                else
                {
                    return Json(new { 
                        message = "提交失败，请稍后再试" 
                    });
                }
                #endregion
            }
            else if (method == "stop")
            {
                if (!PermissionOrgan("organs", "School_Student_Entrance"))
                {
                    return NoPermission(false);
                }
                #region stop
                var model = db.Student.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                if (model == null)
                {
                    return Json(new { 
                        message = "要操作的记录无效" 
                    });
                }
                // A suspended student drops to state 0 and loses the class link; the entrance
                // records are left as they are.
                model.state = 0;
                model.classes = "";
                db.Update(model);
                if (db.SaveChanges() > 0)
                {
                    return Json(new { 
                        success = true, 
                        message = "提交成功，学员已休学" 
                    });
                }
                else
                {
                    return Json(new { 
                        message = "提交失败，操作未保存" 
                    });
                }
                #endregion
            }
            else if (method == "out")
            {
                if (!PermissionOrgan("organs", "School_Student_Entrance"))
                {
                    return NoPermission(false);
                }
                #region out
                var model = db.Student.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                if (model == null)
                {
                    return Json(new { 
                        message = "要操作的记录无效" 
                    });
                }
                // A transfer out sets state 2, which lets a later enrollment create a new
                // entrance.
                model.state = 2;
                model.classes = "";
                db.Update(model);
                if (db.SaveChanges() > 0)
                {
                    return Json(new { 
                        success = true, 
                        message = "提交成功，学员已转出" 
                    });
                }
                else
                {
                    return Json(new { 
                        message = "提交失败，操作未保存" 
                    });
                }
                #endregion
            }
            else if (method == "end")
            {
                if (!PermissionOrgan("organs", "School_Student_Entrance"))
                {
                    return NoPermission(false);
                }
                #region end
                var model = db.Student.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                if (model == null)
                {
                    return Json(new { 
                        message = "要操作的记录无效" 
                    });
                }
                // Graduation sets state 3 and clears the class, as suspend and transfer do.
                model.state = 3;
                model.classes = "";
                db.Update(model);
                if (db.SaveChanges() > 0)
                {
                    return Json(new { 
                        success = true, 
                        message = "提交成功，学员已毕业" 
                    });
                }
                else
                {
                    return Json(new { 
                        message = "提交失败，操作未保存" 
                    });
                }
                #endregion
            }
            else if (method == "del")
            {
                if (!PermissionOrgan("organs", "School_Student_Delete"))
                {
                    return NoPermission(false);
                }
                #region del
                var model = db.Student.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                if (model == null)
                {
                    return Json(new { 
                        success = true, 
                        message = "要删除的记录无效" 
                    });
                }
                // A locked student cannot be deleted until the lock branch clears the flag.
                if (model.islock > 0)
                {
                    return Json(new { 
                        message = "记录已上锁，禁止删除" 
                    });
                }
                // Deletion is soft: del 1 removes the student from pager, which filters on del 0,
                // and state and class are reset as on suspension.
                model.del = 1;
                model.state = 0;
                model.classes = "";
                db.Update(model);
                if (db.SaveChanges() > 0)
                {
                    return Json(new { 
                        success = true, 
                        message = "提交成功，记录已删除" 
                    });
                }
                else
                {
                    return Json(new { 
                        message = "提交失败，记录未删除" 
                    });
                }
                #endregion
            }
            else if (method == "lock")
            {
                if (!PermissionOrgan("organs", "School_Student_Verify"))
                {
                    return NoPermission(false);
                }
                #region lock
                var model = db.Student.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                if (model == null)
                {
                    return Json(new { 
                        message = "要操作的记录无效" 
                    });
                }
                // The lock flag is flipped each time, so calling the branch twice returns the
                // student to unlocked.
                if (model.islock == 0)
                {
                    model.islock = 1;
                }
                else
                {
                    model.islock = 0;
                }
                db.Update(model);
                if (db.SaveChanges() > 0)
                {
                    return Json(new { 
                        success = true, 
                        message = "提交成功，记录已上锁" 
                    });
                }
                else
                {
                    return Json(new { 
                        message = "提交失败，记录未上锁" 
                    });
                }
                #endregion
            }
            else if (method == "pager")
            {
                var key = GetRequest("key", "");
                var school = GetRequest("school", "");
                var classes = GetRequest("classes", "");
                var pager = new Pager<object>();
                pager.page = GetRequestInt("page");
                pager.size = GetRequestInt("rows");
                var f_state = GetRequestInt("state");
                var f_sex = GetRequestInt("sex");
                // The list is always limited to one school; without a school, only a message comes
                // back.
                if(string.IsNullOrEmpty(school))
                {
                    pager.message = "请选择需要管理的校园";
                }
                else
                {
                    try
                    {
                        System.Linq.Expressions.Expression<Func<Student, bool>> condition = c => c.wkey == _wkey && c.del == 0 && c.organ == school;
                        // The state and sex filters apply only for values of zero or more, so -1
                        // lists every state or every sex.
                        if(f_state >= 0)
                        {
                            condition = condition.And(a => a.state == f_state);
                        }
                        if (f_sex >= 0)
                        {
                            condition = condition.And(a => a.sex == f_sex);
                        }
                        if (!string.IsNullOrEmpty(key))
                        {
                            condition = condition.And(c => c.name.Contains(key));
                        }
                        if (!string.IsNullOrEmpty(classes))
                        {
                            condition = condition.And(c => c.classes == classes);
                        }
                        pager.total = db.Student.Count(condition);
                        // Student numbers are padded to six characters with '0' before the
                        // descending sort, so "12" sorts as "000012", below "000100".
                        var studentList = db.Student.Where(condition).OrderByDescending(c => c.studentid.PadLeft(6, '0')).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList();
                        // Class names are fetched for the classes on this page only, in one query,
                        // and each row is matched to its name in memory.
                        var classIds = studentList.Where(a=> { return !string.IsNullOrEmpty(a.classes); }).Select(a => a.classes).Distinct().ToArray();
                        var classList = db.Classes.Where(a => a.wkey == _wkey && classIds.Contains(a.id)).Select(a => new {
                            id = a.id,
                            name = a.name,
                        }).ToList(); 
                        foreach(var row in studentList)
                        {
                            // The relationship codes are resolved to names through icommon, sex 1
                            // and 2 become labels and any other value becomes "-", and an empty
                            // student number is shown as "无".
                            pager.rows.Add(new {
			                    id = row.id,                                    //    编号
                                name = row.name,                                //    姓名
                                classes = row.classes,                          //    所属班级
                                studentid = string.IsNullOrEmpty(row.studentid) ? "无" : row.studentid,
                                idnumber = row.idnumber,                        //    身份证号码
                                enrollmentyear = row.enrollmentyear,            //    入学年度
                                relationship1 = Wlniao.i.Enum.GetName(icommon, row.relationship1),           //    家长1关系
			                    parentname1 = row.parentname1,                  //    家长1姓名
                                telnumber1 = row.telnumber1,                    //    家长1联系电话
                                relationship2 = Wlniao.i.Enum.GetName(icommon, row.relationship2),           //    家长2关系
			                    parentname2 = row.parentname2,                  //    家长2姓名
                                telnumber2 = row.telnumber2,                    //    家长2联系电话
                                classesname = classList.Where(a=> { return a.id == row.classes; }).Select(a=>a.name).FirstOrDefault(),
			                    remarks = row.remarks,                          //    备注说明
			                    state = row.state,                              //    当前状态，0未入园，1已入园，2已离校，3已毕业
                                sex = row.sex == 1 ? "男孩" : row.sex == 2 ? "女孩" : "-",
                                islock = row.islock,                            //    是否已锁定
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        // On failure, the message is logged and returned in pager.message together
                        // with any rows already added.
                        Loger.Error(e.Message);
                        pager.message = e.Message;
                    }
                }
                return Json(pager);
            }
            else if (method == "get")
            {
                // Get returns the editable fields of one student in this wkey, and an empty string
                // body when none matches.
                var model = db.Student.Where(a => a.wkey == _wkey && a.id == Id).FirstOrDefault();
                if (model != null)
                {
                    var result = new
                    {
                        id = model.id,
                        name = model.name,
                        sex = model.sex,
                        organ = model.organ,
                        studentid = model.studentid,
                        idnumber = model.idnumber,
                        relationship1 = model.relationship1,
                        parentname1 = model.parentname1,
                        telnumber1 = model.telnumber1,
                        relationship2 = model.relationship2,
                        parentname2 = model.parentname2,
                        telnumber2 = model.telnumber2,
                        remarks = model.remarks,
                        islock = model.islock,
                    };
                    return Json(result);
                }
                else
                {
                    return JsonStr("");
                }
            }
            // The page uses the same configurable student number label as the validation message
            // in "set".
            ViewBag.Label_studentid = icommon.GetLabel("studentid", "学号");
            return View("~/Views/school/student.cshtml");
        }
        #endregion

    }
}
