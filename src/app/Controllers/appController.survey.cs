/*
 * Serves admin actions for survey questions, their answer options and survey publications, each
 * switching on the request's method value. "set" validates the input and then inserts or updates,
 * "del" soft-deletes by setting isdel to 1, "get" returns one record as JSON, "pager" returns one
 * page of non-deleted records, and any other value renders a Razor view. Questions hang off a
 * questionary id and options off a question id. Surveys tie a questionary to an organ and a class.
 * All three actions share the single MyContext in db. A record with an empty id is treated as new,
 * and gets its id from MyContext.NewId() before being added.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using System;
using System.Collections.Concurrent;
using System.Linq;
using Wlniao;
using Wlniao.Data;
using Wlniao.i;
using static Wlniao.StringExtend;

namespace App.Controllers
{
    public partial class appController : iController
    {
        /// <summary>
        /// One context per controller instance, shared by every action here. Entities are loaded,
        /// changed, marked with Add or Update, and then saved through this same context in one
        /// SaveChanges call.
        /// </summary>
        protected Models.MyContext db = new Models.MyContext();

        /// <summary>
        /// 问题管理
        /// </summary>
        /// <returns></returns>
        public IActionResult question()
        {
            // The questionary id scopes every branch below: new questions are attached to it,
            // edits must match it, the pager filters by it and the default view loads it.
            string questionary = GetRequest("questionary");
            if (method == "set")
            {
                if (Permission("School_Questionary_Editor"))
                {
                    string id = GetRequest("id");
                    // An empty id skips the lookup and leaves model null, which is how the branch
                    // below tells an insert from an edit.
                    var model = string.IsNullOrEmpty(id) ? null : db.Question.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                    // A stored question whose questionary differs from the requested one is
                    // handled like a missing record. With a non-empty id the request is rejected,
                    // so a question cannot be moved to another questionary through this path.
                    if (model == null || model.questionary != questionary)
                    {
                        if (string.IsNullOrEmpty(id))
                        {
                            // create is stamped only when the record is built here, so later edits
                            // keep the original timestamp.
                            model = new Models.Question()
                            {
                                wkey = _wkey,
                                isdel = 0,
                                questionary = questionary,
                                create = DateTools.GetUnix(),
                            };
                        }
                        else
                        {
                            return Json(new q<string>("提交失败，要编辑的记录无效"));
                        }
                    }
                    // Request fields overwrite the model before validation. If validation then
                    // fails, the method returns before Add, Update or SaveChanges is reached.
                    model.type = GetRequestInt("type");
                    model.index = GetRequest("index");
                    model.title = GetRequest("title");
                    model.category = GetRequest("category");
                    // For a new record this checks the requested questionary. For an edit it
                    // checks the stored one, which the match above already proved equal to the
                    // request.
                    if (string.IsNullOrEmpty(model.questionary))
                    {
                        return Json(new q<string>("请先选择要管理的问卷"));
                    }
                    else if (string.IsNullOrEmpty(model.index))
                    {
                        return Json(new q<string>("问题序号不能为空，请填写"));
                    }
                    else if (string.IsNullOrEmpty(model.title))
                    {
                        return Json(new q<string>("问题名称不能为空，请填写"));
                    }
                    else
                    {
                        // A record without an id is new: it gets a generated id and is added.
                        // Otherwise the loaded entity is marked for update.
                        if (string.IsNullOrEmpty(model.id))
                        {
                            model.id = Models.MyContext.NewId();
                            db.Add(model);
                        }
                        else
                        {
                            db.Update(model);
                        }
                        // SaveChanges returns the number of rows written. Zero means nothing was
                        // persisted and is reported as a failure.
                        if (db.SaveChanges() > 0)
                        {
                            return Json(new x<bool, string>(true, "提交成功，操作已保存"));
                        }
                        else
                        {
                            return Json(new q<string>("提交失败，您的操作未保存"));
                        }
                    }
                }
                else
                {
                    return base.NoPermission(false);
                }
            }
            else if (method == "del")
            {
                if (Permission("School_Questionary_Editor"))
                {
                    string id = GetRequest("id");
                    var model = db.Question.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                    if (model == null)
                    {
                        return Json(new x<bool, string>(true, "要删除的记录无效"));
                    }
                    else
                    {
                        // Deletion is soft: the row stays with isdel set to 1, and the pager
                        // filter excludes it.
                        model.isdel = 1;
                        db.Update(model);
                        if (db.SaveChanges() > 0)
                        {
                            return Json(new x<bool, string>(true, "提交成功，记录已删除"));
                        }
                        else
                        {
                            return Json(new q<string>("提交失败，记录未删除"));
                        }
                    }
                }
                else
                {
                    return NoPermission(false);
                }
            }
            else if (method == "get")
            {
                string id = GetRequest("id");
                var model = db.Question.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                if (model == null)
                {
                    // An id that matches nothing yields an empty JSON string body rather than an
                    // error status.
                    return JsonStr("");
                }
                else
                {
                    return Json(new
                    {
                        id = model.id,
                        type = model.type,
                        index = model.index,
                        title = model.title,
                        category = model.category
                    });
                }
            }
            else if (method == "pager")
            {
                Pager<object> pager = new Pager<object>();
                pager.page = GetRequestInt("page");
                pager.size = GetRequestInt("rows");
                // Only non-deleted questions of the current questionary are listed. total is
                // counted before paging so the client can work out the number of pages.
                var query = db.Question.Where(a => a.wkey == _wkey && a.isdel == 0 && a.questionary == questionary);
                pager.total = query.Count();
                // index is stored as text, so the database sort is followed by an in-memory
                // numeric sort on ToInt(). For indexes "1", "10", "2" the string order is 1, 10,
                // 2, which becomes 1, 2, 10. The first ToList loads every matching question before
                // Skip/Take, so paging runs in memory. With index 3 and size 20 it skips 40 rows
                // and takes the next 20.
                var listm = query.OrderBy(c => c.index).ToList().OrderBy(c => c.index.ToInt()).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList();
                foreach (var row in listm)
                {
                    var typename = "";
                    // Maps the numeric type to a display label: 0 is single choice, 1 is multiple
                    // choice, 2 is fill-in, and any other value is "other".
                    switch(row.type)
                    {
                        case 0: typename = "单选"; break;
                        case 1: typename = "多选"; break;
                        case 2: typename = "填写"; break;
                        default: typename = "其它"; break;

                    }
                    pager.rows.Add(new
                    {
                        id = row.id,
                        type = row.type,
                        index = row.index,
                        title = row.title,
                        category = row.category,
                        typename = typename
                    });
                }
                return Json(pager);
            }
            else
            {
                // Any method value not handled above renders the management page. A missing or
                // soft-deleted questionary sets errorMsg, and the view is still returned without
                // the ViewBag values.
                var questionarym = string.IsNullOrEmpty(questionary) ? null : db.Questionary.Where(a => a.id == questionary).FirstOrDefault();
                if (questionarym==null || questionarym.isdel==1)
                {
                    errorMsg = "请先选择要管理的问卷";
                }
                else
                {
                    ViewBag.questionary = questionarym.id;
                    ViewBag.Name = questionarym.name;
                    // The categories string is split on ASCII commas, full-width commas or spaces
                    // and handed to the view as a JSON array. An empty value becomes the literal
                    // "[]".
                    ViewBag.Categories = string.IsNullOrEmpty(questionarym.categories) ? "[]" : Wlniao.Serialization.Json.ToString(questionarym.categories.SplitBy(new string[] { ",", "，", " " }));
                }
                return View("~/Views/survey/question.cshtml");
            }
        }

        /// <summary>
        /// 问题选项管理
        /// </summary>
        /// <returns></returns>
        public IActionResult questionoption()
        {
            // Same pattern as question(). The parent question id scopes inserts, edit matching,
            // the pager and the page.
            string question = GetRequest("question");
            if (method == "set")
            {
                if (Permission("School_Questionary_Editor"))
                {
                    string id = GetRequest("id");
                    var model = string.IsNullOrEmpty(id) ? null : db.QuestionOption.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                    // An option whose stored question differs from the requested one is rejected
                    // when an id was given, just as questions are tied to their questionary.
                    if (model == null || model.question != question)
                    {
                        if (string.IsNullOrEmpty(id))
                        {
                            model = new Models.QuestionOption()
                            {
                                wkey = _wkey,
                                isdel = 0,
                                question = question
                            };
                        }
                        else
                        {
                            return Json(new q<string>("提交失败，要编辑的记录无效"));
                        }
                    }
                    // flag is the value the pager sorts options by. isinput is read as an integer.
                    model.flag = GetRequest("flag");
                    model.title = GetRequest("title");
                    // This reads the same request key as the question variable, so a matched or
                    // new option keeps the requested parent. The emptiness check below then
                    // rejects a request that names no question.
                    model.question = GetRequest("question");
                    model.isinput = GetRequestInt("isinput");
                    if (string.IsNullOrEmpty(model.question))
                    {
                        return Json(new q<string>("请先选择要管理的问题"));
                    }
                    else if (string.IsNullOrEmpty(model.flag))
                    {
                        return Json(new q<string>("选项标志不能为空，请填写"));
                    }
                    else if (string.IsNullOrEmpty(model.title))
                    {
                        return Json(new q<string>("选项名称不能为空，请填写"));
                    }
                    else
                    {
                        // Insert versus update is again decided by whether the model already
                        // carries an id.
                        if (string.IsNullOrEmpty(model.id))
                        {
                            model.id = Models.MyContext.NewId();
                            db.Add(model);
                        }
                        else
                        {
                            db.Update(model);
                        }
                        // Zero rows written is reported as an unsaved operation.
                        if (db.SaveChanges() > 0)
                        {
                            return Json(new x<bool, string>(true, "提交成功，操作已保存"));
                        }
                        else
                        {
                            return Json(new q<string>("提交失败，您的操作未保存"));
                        }
                    }
                }
                else
                {
                    return base.NoPermission(false);
                }
            }
            else if (method == "del")
            {
                if (Permission("School_Questionary_Editor"))
                {
                    string id = GetRequest("id");
                    var model = db.QuestionOption.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                    if (model == null)
                    {
                        return Json(new x<bool, string>(true, "要删除的记录无效"));
                    }
                    else
                    {
                        // Soft delete, as with questions: the row remains with isdel set to 1.
                        model.isdel = 1;
                        db.Update(model);
                        if (db.SaveChanges() > 0)
                        {
                            return Json(new x<bool, string>(true, "提交成功，记录已删除"));
                        }
                        else
                        {
                            return Json(new q<string>("提交失败，记录未删除"));
                        }
                    }
                }
                else
                {
                    return NoPermission(false);
                }
            }
            else if (method == "get")
            {
                string id = GetRequest("id");
                // Looked up by id within the current _wkey; the response returns only the fields
                // the edit form needs.
                var model = db.QuestionOption.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                if (model == null)
                {
                    return JsonStr("");
                }
                else
                {
                    return Json(new
                    {
                        id = model.id,
                        flag = model.flag,
                        title = model.title,
                        isinput = model.isinput
                    });
                }
            }
            else if (method == "pager")
            {
                Pager<object> pager = new Pager<object>();
                pager.page = GetRequestInt("page");
                pager.size = GetRequestInt("rows");
                // Only non-deleted options of the requested question are counted and listed, for
                // the current _wkey.
                var query = db.QuestionOption.Where(a => a.wkey == _wkey && a.isdel == 0 && a.question == question);
                pager.total = query.Count();
                // Options are sorted by flag in the database, and paging runs in the query, using
                // the same index/size offset as the question pager. For example, flags "A", "B",
                // "C" come back in that order.
                var listm = query.OrderBy(c => c.flag).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList();
                foreach (var row in listm)
                {
                    pager.rows.Add(new
                    {
                        id = row.id,
                        flag = row.flag,
                        title = row.title,
                        isinput = row.isinput
                    });
                }
                return Json(pager);
            }
            else
            {
                // The parent question is looked up within the current _wkey. A missing or deleted
                // question sets errorMsg, and the view still renders.
                var questionm = string.IsNullOrEmpty(question) ? null : db.Question.Where(a => a.wkey == _wkey && a.id == question).FirstOrDefault();
                if (questionm == null || questionm.isdel == 1)
                {
                    errorMsg = "请先选择要管理的问题";
                }
                else
                {
                    ViewBag.question = questionm.id;
                    ViewBag.Name = questionm.title;
                }
                return View("~/Views/survey/questionoption.cshtml");
            }
        }

        /// <summary>
        /// 调查发布管理（问卷发布到校园或班级）
        /// </summary>
        /// <returns></returns>
        public IActionResult surveys()
        {
            // Surveys publish a questionary to an organ and a class. Responses in this action are
            // anonymous objects with message and optional success fields, rather than the result
            // types used above.
            if (method == "set")
            {
                var organ = GetRequest("organ");
                // Permission is checked against the requested organ before any validation. The
                // empty-organ check below is reached only if PermissionOrgan passes for that
                // value.
                if (PermissionOrgan(organ, "School_Survey"))
                {
                    var id = GetRequest("id");
                    var title = GetRequest("title");
                    var questionary = GetRequest("questionary");
                    if (string.IsNullOrEmpty(title))
                    {
                        return Json(new { message = "调查标题不能为空，请填写" });
                    }
                    if (string.IsNullOrEmpty(organ))
                    {
                        return Json(new { message = "所属校园未选择，请选择" });
                    }
                    // The chosen questionary must exist under the current _wkey and not be
                    // soft-deleted. Any id that matches no such questionary is rejected.
                    if (db.Questionary.Where(a => a.wkey == _wkey && a.isdel == 0 && a.id == questionary).FirstOrDefault() == null)
                    {
                        return Json(new { message = "请先选择要发布的问卷" });
                    }
                    // An existing survey is edited without checking any parent link. Only a
                    // non-empty id that matches no survey is rejected.
                    var model = string.IsNullOrEmpty(id) ? null : db.Surveys.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                    if (model == null)
                    {
                        if (string.IsNullOrEmpty(id))
                        {
                            // student starts as an empty string and is not set from the request in
                            // this action. create is stamped only on insert.
                            model = new Models.Surveys()
                            {
                                wkey = _wkey,
                                isdel = 0,
                                student = "",
                                create = DateTools.GetUnix(),
                            };
                        }
                        else
                        {
                            return Json(new { message = "提交失败，要编辑的记录无效" });
                        }
                    }
                    model.title = title;
                    model.questionary = questionary;
                    model.organ = organ;
                    model.classes = GetRequest("classes");
                    model.state = GetRequestInt("state");
                    // A survey without an id is new and gets a generated id; otherwise the loaded
                    // survey is marked for update.
                    if (string.IsNullOrEmpty(model.id))
                    {
                        model.id = Models.MyContext.NewId();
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
                // Deletion uses the plain School_Survey permission, not the organ-scoped check
                // used by set.
                if (Permission("School_Survey"))
                {
                    var id = GetRequest("id");
                    var model = db.Surveys.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                    if (model == null)
                    {
                        return Json(new { success = true, message = "要删除的记录无效" });
                    }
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
                var model = db.Surveys.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                if (model == null)
                {
                    return JsonStr("");
                }
                return Json(new { id = model.id, title = model.title, questionary = model.questionary, organ = model.organ, classes = model.classes, state = model.state });
            }
            else if (method == "pager")
            {
                // page and rows come from the request, and rows becomes the page size.
                var pager = new Pager<object>
                {
                    page = GetRequestInt("page"),
                    size = GetRequestInt("rows")
                };
                var query = db.Surveys.Where(a => a.wkey == _wkey && a.isdel == 0);
                pager.total = query.Count();
                // Newest surveys come first by create timestamp, and paging is applied in the
                // database query.
                foreach (var m in query.OrderByDescending(c => c.create).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList())
                {
                    // Each row runs two extra queries, one for the questionary name and one for
                    // the class name, so a page of 20 adds 40 queries plus whatever Organ.GetName
                    // does. A questionary or class that isn't found gives null for that field.
                    // create is formatted as a yyyy-MM-dd date.
                    pager.rows.Add(new
                    {
                        id = m.id,
                        title = m.title,
                        questionary = db.Questionary.Where(a => a.id == m.questionary).Select(a => a.name).FirstOrDefault(),
                        organ = Organ.GetName(icommon, m.organ),
                        classes = db.Classes.Where(a => a.id == m.classes).Select(a => a.name).FirstOrDefault(),
                        state = m.state,
                        create = DateTools.FormatUnix(m.create, "yyyy-MM-dd"),
                    });
                }
                return Json(pager);
            }
            // Any other method value renders the surveys page, and no view data is prepared here.
            return View("~/Views/survey/surveys.cshtml");
        }
    }
}
