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
        protected Models.MyContext db = new Models.MyContext();

        /// <summary>
        /// 问题管理
        /// </summary>
        /// <returns></returns>
        public IActionResult question()
        {
            string questionary = GetRequest("questionary");
            if (method == "set")
            {
                if (Permission("School_Questionary_Editor"))
                {
                    string id = GetRequest("id");
                    var model = string.IsNullOrEmpty(id) ? null : db.Question.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
                    if (model == null || model.questionary != questionary)
                    {
                        if (string.IsNullOrEmpty(id))
                        {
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
                    model.type = GetRequestInt("type");
                    model.index = GetRequest("index");
                    model.title = GetRequest("title");
                    model.category = GetRequest("category");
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
                var ToDos = db.Question.Where(a => a.wkey == _wkey && a.isdel == 0 && a.questionary == questionary);
                pager.total = ToDos.Count();
                var listm = ToDos.OrderBy(c => c.index).ToList().OrderBy(c => c.index.ToInt()).ToList();
                foreach (var row in listm)
                {
                    var typename = "";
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
                var questionarym = string.IsNullOrEmpty(questionary) ? null : db.Questionary.Where(a => a.id == questionary).FirstOrDefault();
                if (questionarym==null || questionarym.isdel==1)
                {
                    errorMsg = "请先选择要管理的问卷";
                }
                else
                {
                    ViewBag.questionary = questionarym.id;
                    ViewBag.Name = questionarym.name;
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
            string question = GetRequest("question");
            if (method == "set")
            {
                if (Permission("School_Questionary_Editor"))
                {
                    string id = GetRequest("id");
                    var model = string.IsNullOrEmpty(id) ? null : db.QuestionOption.Where(a => a.wkey == _wkey && a.id == id).FirstOrDefault();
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
                    model.flag = GetRequest("flag");
                    model.title = GetRequest("title");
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
                var ToDos = db.QuestionOption.Where(a => a.wkey == _wkey && a.isdel == 0 && a.question == question);
                pager.total = ToDos.Count();
                var listm = ToDos.OrderBy(c => c.flag).ToList();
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
    }
}
