/*
 * Serves the mobile pages that parents open inside WeChat or Alipay: surveys, student details,
 * balance recharge, fee order lists and details, and the WeChat payment page. A parent is tied to
 * students by comparing the signed-in user's mobile number with either phone field on each
 * student, and almost every query is also scoped to the current _wkey. OnActionExecuting runs
 * before each action and sets method from the "do" query value, so one action can answer both a
 * page request and an AJAX call. The survey flow needs two calls in order: a plain GET to survey
 * finds or creates the SurveySubmit and writes its id into the page, and a later do=save request
 * posts answers against that id. Payments go through Models.Pay: recharge and orderview create Pay
 * rows with Pay.ToPay, the pay action starts the WeChat payment, and do=check polls whether it has
 * been paid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

using Wlniao;
using Wlniao.i;
using Wlniao.Log;
using Wlniao.Data;
using Wlniao.AppMsg;
using Wlniao.Text;
using Wlniao.Cache;
using Wlniao.Serialization;

using Models;
using Newtonsoft.Json;

namespace App.Controllers
{
    public class wxController : ucController
    {
        /// <summary>
        /// One context per controller instance, shared by every query and write in an action;
        /// entities loaded through it are tracked, so db.Update followed by SaveChanges writes
        /// changes made to them.
        /// </summary>
        protected MyContext db = new MyContext();
        #region 微信接口
        /// <summary>
        /// 微信ＨＴＭＬ５调查问卷入口
        /// </summary>
        public IActionResult surveys()
        {
            try
            {
                // The user is found by session id, and its mobile number is the only link to
                // students; a missing mobile is handled the same way as a missing user.
                var user = Wlniao.i.User.Get(icommon, _sid, "sid");
                if (user != null && !string.IsNullOrEmpty(user.mobile))
                {
                    Surveys survey = null;
                    // This stays an unexecuted query so it can be narrowed for each student inside
                    // the loop below.
                    var surveys = db.Surveys.Where(a => a.wkey == _wkey && a.isdel == 0 && a.state == 1);
                    // A student belongs to this user when either phone field equals the user's
                    // mobile; only students with state below 2 that are not deleted take part in
                    // surveys.
                    var students = db.Student.Where(a => a.wkey == _wkey && a.del == 0 && a.state < 2 && (a.telnumber1 == user.mobile || a.telnumber2 == user.mobile)).ToArray();
                    foreach (var student in students)
                    {
                        // A survey applies to a student when it names no organ, or when the organ
                        // matches and the survey names no class or the same class; a survey for
                        // organ A with an empty class therefore reaches every student in organ A.
                        var student_surveys = surveys.Where(a => string.IsNullOrEmpty(a.organ) || (a.organ == student.organ && (string.IsNullOrEmpty(a.classes) || a.classes == student.classes)));
                        foreach (var item in student_surveys.ToArray())
                        {
                            // submit holds the Unix time of submission, so a missing row or a zero
                            // value means this student still has the survey open.
                            var submit = db.SurveySubmit.Where(a => a.wkey == _wkey && a.surveys == item.id && a.student == student.id && a.isdel == 0).FirstOrDefault();
                            if (submit == null || submit.submit == 0)
                            {
                                survey = item;
                                // The break leaves only the inner loop, so the outer loop goes on
                                // and a later student with an open survey replaces the one chosen
                                // here.
                                break;
                            }
                        }
                    }
                    if (survey == null)
                    {
                        ViewBag.TipsMsg = "暂无可填写的问卷";
                    }
                    else
                    {
                        // Relative redirect to the survey action, which finds or creates the
                        // student's submission record.
                        return Redirect("survey?surveyid=" + survey.id);
                    }
                }
                else
                {
                    errorMsg = "用户信息加载失败，请重新打开页面";
                }
            }
            catch (Exception e)
            {
                Loger.Error(e.Message);
                errorMsg = e.Message;
            }
            // Reached when nothing is open or loading failed; TipsMsg or errorMsg tells the view
            // which message to show.
            return View("~/Views/survey/wx/surveys.cshtml");
        }

        /// <summary>
        /// 微信ＨＴＭＬ５调查问卷入口
        /// </summary>
        public IActionResult survey()
        {
            var surveyid = GetRequest("surveyid","");
            // Only an active survey (state 1) that is not deleted in this wkey is accepted; an
            // empty surveyid skips the query.
            var survey = string.IsNullOrEmpty(surveyid) ? null : db.Surveys.Where(a => a.wkey == _wkey && a.isdel == 0 && a.state == 1 && a.id == surveyid).FirstOrDefault();
            // method comes from the "do" query value; "save" is the AJAX post of answers, and any
            // other value renders the questionnaire.
            if (method == "save")
            {
                if (survey == null)
                {
                    return Json(new { message = "当前访问的调查问卷无效" });
                }
                var user = Wlniao.i.User.Get(icommon, _sid, "sid");
                if (user != null && !string.IsNullOrEmpty(user.mobile))
                {
                    // The body is a flat JSON object of strings: "questions" lists the question
                    // ids being answered, and each question id maps to its typed text or to the
                    // ids of the chosen options.
                    var post = GetPostString();
                    var submitid = GetRequest("submitid", "");
                    var questionary = db.Questionary.Where(a => a.wkey == _wkey && a.isdel == 0 && a.id == survey.questionary).FirstOrDefault();
                    var students = db.Student.Where(a => a.wkey == _wkey && a.del == 0 && a.state < 2 && (a.telnumber1 == user.mobile || a.telnumber2 == user.mobile)).ToArray();
                    // submitid is the SubmitId the GET branch wrote into the page; the record must
                    // still belong to this survey and not be deleted.
                    var submit = db.SurveySubmit.Where(a => a.wkey == _wkey && a.surveys == survey.id && a.isdel == 0 && a.id == submitid).FirstOrDefault();
                    Dictionary<string, string> data = JsonConvert.DeserializeObject<Dictionary<string, string>>(post);
                    if (!data.ContainsKey("questions"))
                    {
                        return Json(new { message = "您提交的数据无效，请稍后再试" });
                    }
                    // The submission must belong to one of this user's students, so posting
                    // another family's submitid is refused here.
                    if (submit == null || questionary == null || !students.Any(a => a.id == submit.student))
                    {
                        return Json(new { message = "您暂未受邀参与当前调查，请稍后再来" });
                    }
                    // A non-zero submit is the time of an earlier submission, and answers cannot
                    // be changed after it.
                    if (submit.submit > 0)
                    {
                        return Json(new { message = "您的调查问卷已提交，请勿重复操作" });
                    }
                    var questionids = data["questions"].SplitBy();
                    // Questions are sorted in the database by their index as text and then again
                    // in memory as numbers; indexes "10" and "2" come out as 2, then 10.
                    var questions = db.Question.Where(a => a.wkey == _wkey && a.isdel == 0 && a.questionary == questionary.id).OrderBy(c => c.index).ToList().OrderBy(c => Wlniao.Convert.ToInt(c.index)).ToList();
                    foreach (var questionid in questionids)
                    {
                        // A question id outside this questionary rejects the whole post;
                        // SaveChanges has not run yet, so answers prepared earlier in the loop are
                        // not stored.
                        var question = questions.Where(a => a.id == questionid).FirstOrDefault();
                        if (question == null)
                        {
                            return Json(new { message = "您提交的数据无效，请稍后再试" });
                        }
                        // Answers are keyed by survey, submission and question index rather than
                        // question id, so changing a question's index separates it from its stored
                        // answer.
                        SurveySubmitDetails details = db.SurveySubmitDetails.Where(a => a.wkey == _wkey && a.surveys == survey.id && a.surveysubmit == submitid && a.index == question.index).FirstOrDefault();
                        if (details == null)
                        {
                            details = new SurveySubmitDetails
                            {
                                wkey = _wkey,
                                surveys = survey.id,
                                surveysubmit = submitid,
                                index = question.index
                            };
                        }
                        // Both fields are cleared first, so a re-post replaces earlier answers
                        // instead of adding to them.
                        details.input = "";
                        details.flags = "";
                        // Type 2 is the free-text question shown as a textarea; types 0 and 1 are
                        // radio and checkbox questions whose chosen option flags are stored.
                        if (question.type == 2)
                        {
                            details.input = data.ContainsKey(question.id) ? data[question.id] : "";
                        }
                        else if (data.ContainsKey(question.id) && !string.IsNullOrEmpty(data[question.id]))
                        {
                            // Selects options of this question whose id occurs inside the posted
                            // string, so one comma-joined value of several ids yields every chosen
                            // option's flag.
                            var flags = db.QuestionOption.Where(a => a.wkey == _wkey && a.question == question.id && data[question.id].Contains(a.id)).Select(a => a.flag).ToArray();
                            if (flags.Length > 0)
                            {
                                details.flags = StringUtil.Join(flags);
                            }
                        }
                        if (string.IsNullOrEmpty(details.flags))
                        {
                            // Choice questions must have at least one flag, while text questions
                            // may be left empty; returning here also means nothing from this post
                            // is saved.
                            if (question.type == 0 || question.type == 1)
                            {
                                return Json(new { message = "第" + question.index + "题暂未选择答案，请选择" });
                            }
                        }
                        // A details row without an id was created above and must be added; one
                        // loaded from the database only needs updating.
                        if (string.IsNullOrEmpty(details.id))
                        {
                            details.id = MyContext.NewId();
                            db.Add(details);
                        }
                        else
                        {
                            db.Update(details);
                        }
                    }
                    // Stamping the Unix time marks the submission as done, which ends the
                    // open-survey check in surveys and blocks another save at the check above.
                    submit.submit = DateTools.GetUnix();
                    submit.submitby = user.sid;
                    db.Update(submit);
                    // SaveChanges returns the number of rows written, so zero means neither the
                    // answers nor the submission stamp were stored.
                    if (db.SaveChanges() > 0)
                    {
                        return Json(new { success = true, message = "问卷调查提交成功" });
                    }
                    else
                    {
                        return Json(new { message = "问卷调查提交失败，请稍后再试" });
                    }
                }
                else
                {
                    return Json(new { message = "用户信息加载失败，请重新打开页面" });
                }
            }
            else if (survey == null)
            {
                // Any plain page request with an invalid or inactive survey goes back to the list.
                return Redirect("surveys");
            }
            try
            {
                var user = Wlniao.i.User.Get(icommon, _sid, "sid");
                if (user != null && !string.IsNullOrEmpty(user.mobile))
                {
                    SurveySubmit submit = null;
                    var questionary = db.Questionary.Where(a => a.wkey == _wkey && a.isdel == 0 && a.id == survey.questionary).FirstOrDefault();
                    var students = db.Student.Where(a => a.wkey == _wkey && a.del == 0 && a.state < 2 && (a.telnumber1 == user.mobile || a.telnumber2 == user.mobile)).ToArray();
                    foreach (var student in students)
                    {
                        // Same applicability rule as in surveys: no organ, or matching organ with
                        // no class or the same class.
                        if (string.IsNullOrEmpty(survey.organ) || (survey.organ == student.organ && (string.IsNullOrEmpty(survey.classes) || survey.classes == student.classes)))
                        {
                            // Each applying student is checked in turn; the first with no
                            // submission or an open one is used, and a student who already
                            // submitted is skipped.
                            submit = db.SurveySubmit.Where(a => a.wkey == _wkey && a.surveys == survey.id && a.student == student.id && a.isdel == 0).FirstOrDefault();
                            if (submit == null)
                            {
                                submit = new SurveySubmit()
                                {
                                    wkey = _wkey,
                                    id = MyContext.NewId(),
                                    create = DateTools.GetUnix(),
                                    isdel = 0
                                };
                                submit.surveys = survey.id;
                                submit.student = student.id;
                                submit.organ = student.organ;
                                submit.classes = student.classes;
                                submit.submitby = "";
                                db.Add(submit);
                                // The new submission is saved at once so its id exists in the
                                // database before the save request looks it up by submitid.
                                db.SaveChanges();
                                break;
                            }
                            else if (submit.submit == 0)
                            {
                                break;
                            }
                            else
                            {
                                // Clearing submit keeps a finished submission from being used if
                                // no later student has an open one.
                                submit = null;
                            }
                        }
                    }
                    // No applying student, all of them already submitted, or a missing questionary
                    // all send the parent back to the survey list.
                    if (submit == null || questionary == null)
                    {
                        return Redirect("surveys");
                    }
                    ViewBag.SurveyId = survey.id;
                    ViewBag.SubmitId = submit.id;
                    ViewBag.Questionary = questionary.name;
                    // subject is serialized into ViewBag.Json and holds a "type_" entry with each
                    // question's type plus the ordered list of question ids under "questions".
                    Hashtable subject = new Hashtable();
                    // num is the 1-based position of the card; with three questions, card 1 gets
                    // no previous link, and card 3 gets the submit button instead of a "3/3"
                    // counter.
                    int num = 0;
                    string cards = "";
                    // Same double sort as in the save branch, so card order follows the numeric
                    // value of the index.
                    var questions = db.Question.Where(a => a.wkey == _wkey && a.isdel == 0 && a.questionary == questionary.id).OrderBy(c => c.index).ToList().OrderBy(c => Wlniao.Convert.ToInt(c.index)).ToList();
                    foreach (var row in questions)
                    {
                        num++;
                        // A saved answer for the same index is loaded so the page opens with
                        // earlier input and choices filled in.
                        var qdata = db.SurveySubmitDetails.Where(a => a.wkey == _wkey && a.surveys == survey.id && a.surveysubmit == submit.id && a.index == row.index).FirstOrDefault();
                        string html = "";
                        html += "<div class=\"card_cont card" + num + "\">";
                        html += "  <div class=\"card\">";
                        html += "    <p class=\"question\"><span>Q" + row.index + "、</span>" + row.title + "</p>";
                        if (row.type == 2)
                        {
                            html += "    <div class=\"card_input\">";
                            // Stored text is HTML-encoded before it goes inside the textarea;
                            // maxlength limits input to 150 characters.
                            html += "       <textarea id=\"" + row.id + "\" placeholder=\"请在此输入，150字以内\" maxlength=\"150\">" + (qdata == null || string.IsNullOrEmpty(qdata.input) ? "" : System.Net.WebUtility.HtmlEncode(qdata.input)) + "</textarea>";
                            html += "    </div>";
                            // The last card has no next button because its bottom row carries the
                            // submit button.
                            if (num < questions.Count)
                                html += "    <div class=\"card_next\"><button class=\"next\">下一题</button></div>";
                        }
                        else if (row.type == 1)
                        {
                            html += "    <ul class=\"checkbox\">";
                            var os = db.QuestionOption.Where(a => a.wkey == _wkey && a.isdel == 0 && a.question == row.id).OrderBy(c => c.flag).ToList();
                            foreach (var o in os)
                            {
                                html += "    <li>";
                                // An option is pre-checked when its flag occurs within the stored
                                // flags string.
                                html += "      <input id=\"" + o.id + "\" type=\"checkbox\" name=\"group_" + row.id + "\"" + (qdata != null && qdata.flags.Contains(o.flag) ? " checked" : "") + ">";
                                html += "      <label for=\"" + o.id + "\">" + o.title + "</label>";
                                html += "    </li>";
                            }
                            html += "    </ul>";
                            if (num < questions.Count)
                            {
                                html += "    <div class=\"card_next\"><button class=\"next\">下一题</button><div class=\"text\">本题为多选题</div></div>";
                            }
                        }
                        else
                        {
                            // Type 0, and any type other than 1 or 2, is rendered as single-choice
                            // radio buttons.
                            html += "    <ul class=\"select\">";
                            var os = db.QuestionOption.Where(a => a.wkey == _wkey && a.isdel == 0 && a.question == row.id).OrderBy(c => c.flag).ToList();
                            foreach (var o in os)
                            {
                                html += "    <li>";
                                html += "      <input id=\"" + o.id + "\" type=\"radio\" name=\"group_" + row.id + "\"" + (qdata != null && qdata.flags.Contains(o.flag) ? " checked" : "") + ">";
                                html += "      <label for=\"" + o.id + "\">" + o.title + "</label>";
                                html += "    </li>";
                            }
                            html += "    </ul>";
                        }

                        html += "    <div class=\"card_bottom\">";
                        if (num > 1)
                        {
                            html += "      <a class=\"prev\">上一题</a>";
                        }
                        if (num == questions.Count)
                        {
                            html += "      <span><button class=\"submit\" onclick=\"Submit()\">提交</button></span>";
                        }
                        else
                        {
                            html += "      <span><b>" + num + "</b>/" + questions.Count + "</span>";
                        }
                        html += "    </div>";
                        html += "  </div>";
                        html += "</div>";
                        cards += html;

                        subject.Add("type_" + row.id, row.type);
                    }
                    // The ordered ids let the page know which question ids exist and in which
                    // order, matching the sort used by the save branch.
                    subject.Add("questions", questions.Select(a => a.id).ToArray());
                    ViewBag.Cards = cards;
                    ViewBag.Json = JsonConvert.SerializeObject(subject);
                }
                else
                {
                    errorMsg = "用户信息加载失败，请重新打开页面";
                }
            }
            catch (Exception e)
            {
                Loger.Error(e.Message);
                errorMsg = e.Message;
            }
            return View("~/Views/survey/wx/survey.cshtml");
        }

        /// <summary>
        /// Runs before every action of this controller, after the base class has set up session and
        /// user state.
        /// </summary>
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            base.OnActionExecuting(filterContext);
            ViewBag.UCenter = _ucenter;
            if (!string.IsNullOrEmpty(_sid))
            {
                // The resource version is a two-digit year, month, day and hour, so it changes
                // every hour; both it and the user-agent flag are set only when a session id
                // exists.
                ViewBag.ResVersion = DateTools.Format("yyMMddHH");
                if (UserAgent.Contains("MicroMessenger"))
                {
                    ViewBag.UserAgent = "weixin";
                }
                else if (UserAgent.Contains("Alipay"))
                {
                    ViewBag.UserAgent = "alipay";
                }
            }
            // Actions branch on method, so it is reset to empty when "do" is absent rather than
            // keeping an earlier value.
            if (Request.Query.ContainsKey("do"))
                method = Request.Query["do"].ToString();
            else
                method = "";
        }

        /// <summary>
        /// API数据接口
        /// </summary>
        [Wlniao.Mvc.NoLogin]
        public IActionResult ajax()
        {
            // Logout needs no login; it deletes the three cookies this module reads, including the
            // remembered student.
            if(method == "logout")
            {
                Response.Cookies.Delete("wxsid");
                Response.Cookies.Delete("session");
                Response.Cookies.Delete("student");
                return Json(new { success = true });
            }
            return Json(new { success = false });
        }

        /// <summary>
        /// 微信ＨＴＭＬ５首页
        /// </summary>
        [Wlniao.Mvc.NoLogin]
        public IActionResult index()
        {
            // Appending the current tick count gives each visit a different user-center URL, and
            // back=clear is passed along to it.
            ViewBag.UCenter = _ucenter + "?back=clear&r=" + DateTime.Now.Ticks.ToString();
            ViewBag.OrganName = icommon.Setting("OrganName", "");
            return View();
        }

        /// <summary>
        /// 微信ＨＴＭＬ５微信支付订单
        /// </summary>
        [Route("wx/pay/{payid}")]
        public IActionResult pay(string payid)
        {
            // do=check is the polling call: PayCheck runs with an iCommon built for the pay
            // record's own wkey host, and a non-zero paytime afterwards means the payment is
            // complete.
            if(method == "check")
            {
                Models.Pay mp = db.Pay.Where(a => a.wkey == _wkey && a.id == payid).FirstOrDefault();
                if (mp == null)
                {
                    return Json(new { success = false, message = "要支付的订单无效" });
                }
                mp.PayCheck(iCommon.Create(Token.GetHost(mp.wkey, db), true));
                if (mp.paytime > 0)
                {
                    // The redirect after payment depends on what was paid: a fee order opens its
                    // detail page, a recharge opens the student page, and anything else opens the
                    // home page.
                    if (mp.from == "feeorder")
                    {
                        return Json(new { success = true, url = "/wx/orderview?id=" + mp.fromid });
                    }
                    else if (mp.from == "retainer")
                    {
                        return Json(new { success = true, url = "/wx/student" });
                    }
                    else
                    {
                        return Json(new { success = true, url = "/wx" });
                    }
                }
                return Json(new { success = false, message = "订单暂未支付，请稍后再查询" });
            }
            // The WeChat flag is set again here because OnActionExecuting sets it only when a
            // session id exists.
            if (UserAgent.Contains("MicroMessenger"))
                ViewBag.UserAgent = "weixin";
            if (string.IsNullOrEmpty(payid))
            {
                errorMsg = "payid missing";
                return Content("wepay");
            }
            // toolkitId carries the payer's WeChat identifier; inside WeChat without it, the
            // browser is sent to the wlniao auth endpoint with redirect_uri pointing back at this
            // same pay URL.
            var _wxlogin_openid = GetRequest("toolkitId", "");
            if (string.IsNullOrEmpty(_wxlogin_openid) && ViewBag.UserAgent == "weixin")
            {
                // The return URL is built with http and the request's host name.
                return Redirect("https://openapi.wlniao.com/wx/auth?scope=snsapi_code&redirect_uri=" + Wlniao.Text.StringUtil.UrlEncode("http://" + Request.Host.Host + "/wx/pay/" + payid));
            }
            else if (string.IsNullOrEmpty(_wxlogin_openid))
            {
                // Outside WeChat there is no way to obtain the identifier, so the page only shows
                // a message.
                errorMsg = "请在微信内访问此页面";
                return View();
            }
            Models.Pay Pay = db.Pay.Where(a => a.wkey == _wkey && a.id == payid).FirstOrDefault();
            if (Pay == null)
            {
                errorMsg = "要支付的订单无效";
                return View();
            }
            var ip = Request.HttpContext.Connection.RemoteIpAddress.ToString();
            if (ip == "::1" || ip == "192.168.1.1")
                ip = Wlniao.OpenApi.Tool.GetIP();
            else if (Request.Headers.ContainsKey("x-forwarded-for"))
            {
                string xip = Request.Headers["x-forwarded-for"].ToString().Split(new char[] { ',', ':' })[0];
                if (!string.IsNullOrEmpty(xip))
                    ip = xip;
            }
            var host = App.Program.iAppUrl;
            if (string.IsNullOrEmpty(App.Program.iAppUrl))
            {
                host = icommon.AppHost(iCommon.iApp);
                if (host.IndexOf('?') > 0)
                {
                    host = host.Substring(0, host.IndexOf('?'));
                }
                host = host.TrimEnd('/');
            }
            // Pay.payid is sent as the payment order number, while the notice URL ends in the Pay
            // record's own id; an empty remark falls back to a default description.
            ApiResult<object> result = icommon.NewWxMpPay(
                    Pay.payid,
                    Pay.amount,
                    string.IsNullOrEmpty(Pay.remarks) ? "幼儿园在线缴费" : Pay.remarks,
                    _wxlogin_openid,
                    ip,
                    host + "/wx_notice/" + payid);
            // On success the view receives the JS API parameters; on failure it receives the whole
            // result, including its message.
            if (result.success)
            {
                ViewBag.JsApi = Wlniao.Serialization.Json.ToString(result.data);
            }
            else
            {
                ViewBag.JsApi = Wlniao.Serialization.Json.ToString(result);
            }
            ViewBag.OpenId = _wxlogin_openid;
            ViewBag.Id = Pay.id;
            ViewBag.PayId = Pay.payid;
            // The amount is shown with two decimals.
            ViewBag.Amount = Pay.amount.ToString("F2");
            ViewBag.Remarks = Pay.remarks;
            return View();
        }

        /// <summary>
        /// 微信ＨＴＭＬ５学员查询
        /// </summary>
        public IActionResult student()
        {
            try
            {
                var user = Wlniao.i.User.Get(icommon, _sid, "sid");
                if (user != null && !string.IsNullOrEmpty(user.mobile))
                {
                    // Unlike the survey queries, there is no state filter, so students of any
                    // state linked to this mobile are listed.
                    var models = db.Student.Where(a => a.wkey == _wkey && a.del == 0 && (a.telnumber1 == user.mobile || a.telnumber2 == user.mobile)).ToList();
                    if (models.Count == 0)
                    {
                        ViewBag.HtmlList = "<div style=\"padding:12rem 6rem 6rem 6rem;color:#999999;font-size:0.8rem;text-align:center;\">暂无绑定的学员信息</div>";
                        return View();
                    }
                    string html = "";
                    // The selected student comes from the query first and then from the "student"
                    // cookie; if neither is set, the first student in the list is selected.
                    string student = GetRequest("student", "");
                    string studentidLabel = icommon.GetLabel("studentid", "学号");
                    if (string.IsNullOrEmpty(student))
                    {
                        student = GetCookies("student");
                    }
                    foreach (var sm in models)
                    {
                        var cm = string.IsNullOrEmpty(sm.classes) ? null : db.Classes.Where(a => a.wkey == sm.wkey && a.id == sm.classes).FirstOrDefault();
                        string stuav = string.IsNullOrEmpty(sm.avatar) ? "/img/avatar.svg" : sm.avatar;
                        // Setting student to the first match means every later student goes into
                        // the list; if the requested id matches none of them, no one is selected
                        // and all of them are listed.
                        if (string.IsNullOrEmpty(student) || student == sm.id)
                        {
                            student = sm.id;
                            ViewBag.Avatar = stuav;
                            ViewBag.Student = sm.id;
                            ViewBag.StudentName = sm.name;
                            ViewBag.StudentId = studentidLabel + "：" + sm.studentid;
                            ViewBag.SchoolName = Wlniao.i.Organ.GetName(icommon, sm.organ);
                            // The grade comes from the Grade row for the student's class in a term
                            // whose state is 1, and Enum.GetName turns that code into its display
                            // name.
                            var grade = db.Grade.Where(a => a.wkey == sm.wkey && a.classes == sm.classes && db.Term.Any(t => t.wkey == a.wkey && t.id == a.term && t.state == 1)).Select(a => a.grade).FirstOrDefault();
                            ViewBag.GradeName = string.IsNullOrEmpty(grade) ? "" : Wlniao.i.Enum.GetName(icommon, grade);
                            ViewBag.ClassName = cm == null || string.IsNullOrEmpty(cm.name) ? "" : cm.name;
                            // The balance is the sum of this student's retainer fees that are
                            // marked paid (ispay 1), shown with two decimals.
                            ViewBag.Balance = db.RetainerFee.Where(a => a.wkey == _wkey && a.student == sm.id && a.ispay == 1).Sum(a => a.amount).ToString("F2");
                        }
                        else
                        {
                            html += "<div class=\"student\" onclick=\"Select('" + sm.id + "')\">";
                            html += "  <div class=\"avatar\"><img src=\"" + stuav + "\" /></div>";
                            html += "  <div>";
                            html += "      <h3>" + sm.name + "<em>" + studentidLabel + "：" + sm.studentid + "</em></h3>";
                            // Organ name and class name are joined with no separator.
                            html += "      <p>" + Wlniao.i.Organ.GetName(icommon, sm.organ) + (cm == null || string.IsNullOrEmpty(cm.name) ? "" : cm.name) + "</p>";
                            html += "  </div>";
                            html += "</div>";
                        }
                    }
                    ViewBag.HtmlList = html;
                    ViewBag.OrganName = icommon.Setting("OrganName", "");
                    ViewBag.iHostDomain = icommon.Host;
                }
            }
            catch (Exception e)
            {
                errorMsg = e.Message;
            }
            return View();
        }

        /// <summary>
        /// 微信ＨＴＭＬ５充值
        /// </summary>
        public IActionResult recharge()
        {
            // The student id is required both to create a recharge and to show the page; without
            // it the page request goes back to the student page.
            string _student = GetRequest("student", "");
            if (method == "recharge")
            {
                double amount = 0.00;
                string amountstr = GetRequest("amount", "");
                if (string.IsNullOrEmpty(_student))
                {
                    return Json(new { message = "缴费学员未选择，请选择" });
                }
                if (string.IsNullOrEmpty(amountstr))
                {
                    return Json(new { message = "充值金额未填写，请填写" });
                }
                // Missing, unparsable and non-positive amounts each get their own message before
                // anything is written.
                if (!double.TryParse(amountstr, out amount))
                {
                    return Json(new { message = "充值金额格式错误，请修改" });
                }
                if (amount <= 0)
                {
                    return Json(new { message = "充值金额必须大于零" });
                }
                // The student only has to exist in this wkey and have a name.
                Student smodel = db.Student.Where(a => a.wkey == _wkey && a.id == _student).FirstOrDefault();
                if (smodel == null || string.IsNullOrEmpty(smodel.name))
                {
                    return Json(new { message = "提交失败，要编辑的记录无效" });
                }
                // The recharge starts unpaid, with no pay time and no payid, and becomes paid only
                // through the payment flow.
                RetainerFee Model = new RetainerFee
                {
                    id = MyContext.NewId(),
                    wkey = _wkey,
                    organ = smodel.organ,
                    student = _student,
                    create = DateTools.GetUnix(),
                    paytime = 0,
                    ispay = 0,
                    payid = ""
                };
                Model.type = 1;
                // The amount is rounded to two decimals, so 10.457 is stored as 10.46.
                Model.amount = Math.Round(amount, 2);
                Model.remarks = "家长微信充值";
                db.Add(Model);
                if (db.SaveChanges() > 0)
                {
                    // The Pay record is created only after the fee row is saved; if ToPay fails,
                    // the unpaid fee row stays and the generic failure message is returned.
                    ApiResult<Models.Pay> mr = Models.Pay.ToPay(_wkey, "retainer", Model.id, icommon);
                    if (mr.success)
                    {
                        return Json(new { success = true, message = "预缴订单已生成，请尽快支付", url = "/wx/pay/" + mr.data.id });
                    }
                }
                return Json(new { message = "充值订单生成失败，请稍后再试" });
            }
            if (string.IsNullOrEmpty(_student))
            {
                return Redirect("/wx/student");
            }
            return View();
        }

        /// <summary>
        /// 微信ＨＴＭＬ５缴费清单
        /// </summary>
        public IActionResult orderlist()
        {
            if (method == "list")
            {
                // page and rows from the request set the paging; Pager.index is used below as the
                // 1-based page number.
                Wlniao.Data.Pager<object> Pager = new Wlniao.Data.Pager<object>()
                {
                    page = GetRequestInt("page"),
                    size = GetRequestInt("rows")
                }; 
                try
                {
                    var user = Wlniao.i.User.Get(icommon, _sid, "sid");
                    if (user != null && !string.IsNullOrEmpty(user.mobile))
                    {
                        // A negative state skips the paid filter, and 0 or 1 limits the list to
                        // unpaid or paid orders.
                        var state = GetRequestInt("state");
                        var students = db.Student.Where(a => a.wkey == _wkey && a.del == 0 && (a.telnumber1 == user.mobile || a.telnumber2 == user.mobile)).Select(a => a.id).ToArray();
                        // Orders are limited to this wkey and to this user's students; And adds
                        // the optional state condition to the same expression.
                        System.Linq.Expressions.Expression<Func<FeeOrder, bool>> expression = (c => c.wkey == _wkey && students.Contains(c.student));
                        if (state >= 0)
                        {
                            expression = expression.And(c => c.ispay == state);
                        }
                        // The total is counted with the same filter before the page slice is
                        // taken.
                        Pager.total = db.FeeOrder.Where(expression).Count();
                        // Unpaid orders come first, newest first within each group; with index 2
                        // and size 10, rows 11 to 20 are returned.
                        foreach (var row in db.FeeOrder.Where(expression).OrderBy(c => c.ispay).ThenByDescending(c => c.create).Skip((Pager.index - 1) * Pager.size).Take(Pager.size).ToList())
                        {
                            string statetext = ""; 
                            string stateclolr = "";
                            string tiptext = "";
                            // The date column starts as the creation date and, for paid orders, is
                            // replaced by the pay date, or left empty when no pay time is known.
                            string paytime = DateTools.FormatUnix(row.create, "yyyy-MM-dd");
                            if (row.ispay > 0)
                            {
                                statetext = "已支付";
                                stateclolr = "#4caf50";
                                var Pay = db.Pay.Where(a => a.wkey == _wkey && a.id == row.payid).FirstOrDefault();
                                if (Pay != null)
                                {
                                    // The payment method code is mapped to a label, codes 1 to 6
                                    // have names, and any other code shows the "other" label.
                                    Wlniao.SwithCaseExtend.Switch(Pay.payway, (string v) => { tiptext = v; }).Case(1, "现金付款").Case(2, "刷卡交易").Case(3, "微信支付").Case(4, "支付宝付款")
                                        .Case(5, "转账代扣").Case(6, "预缴抵扣").Default("其他");
                                }
                                paytime = Pay == null || Pay.paytime == 0 ? "" : DateTools.FormatUnix(Pay.paytime, "yyyy-MM-dd");
                            }
                            else
                            {
                                statetext = "待支付";
                                stateclolr = "#2ab6f5";
                                // An unpaid order with a discount shows its original price as the
                                // tip.
                                tiptext = row.discount > 0 ? "原价："+row.fullprice.ToString("F2") : "";
                            }
                            var student = db.Student.Where(a => a.wkey == row.wkey && a.id == row.student).FirstOrDefault();
                            Pager.rows.Add(new
                            {
                                id = row.id,
                                student = row.student,
                                studentid = student.studentid,
                                customer = student.name,
                                fullprice = (row.fullprice - row.discount).ToString("F2"),
                                subject = row.content,
                                paid = row.ispay == 0 ? "" : row.paid.ToString("F2"),
                                ispay = row.ispay,
                                payid = row.payid,
                                tiptext = tiptext,
                                statetext = statetext,
                                stateclolr = stateclolr,
                                paytime = paytime,
                                create = DateTools.FormatUnix(row.create, "yyyy年MM月dd日")
                            });
                        }
                    }
                }
                catch (Exception e)
                {
                    Loger.Error(e.Message);
                    Pager.message = e.Message;
                }
                return Json(Pager);
            }
            return View();
        }

        /// <summary>
        /// 微信ＨＴＭＬ５缴费清单详情
        /// </summary>
        public IActionResult orderview(string id)
        {
            // The id may come from the route or action parameter, otherwise from the query string.
            if (string.IsNullOrEmpty(id))
            {
                id = GetRequest("id", "");
            }
            if (string.IsNullOrEmpty(id))
            {
                errorMsg = "未选择要查看的缴费清单";
                return View();
            }
            var user = Wlniao.i.User.Get(icommon, _sid, "sid");
            // The order is found only when its student is not deleted and has the user's mobile;
            // without a user or a mobile the result is null.
            FeeOrder Model = user == null || string.IsNullOrEmpty(user.mobile) ? null : db.FeeOrder.Where(a => a.wkey == _wkey && a.id == id && db.Student.Any(s => s.wkey == _wkey && s.id == a.student && s.del == 0 && (s.telnumber1 == user.mobile || s.telnumber2 == user.mobile))).FirstOrDefault();
            if (Model == null)
            {
                errorMsg = "缴费清单无效";
                return View();
            }
            string statetext = "";
            string stateclolr = "";
            string payway = "";
            string payurl = "";
            string paytime = DateTools.FormatUnix(Model.create, "yyyy-MM-dd");
            // The payment is found through its source ("feeorder") and source id, not through the
            // order's payid.
            Models.Pay Pay = db.Pay.Where(a => a.wkey == _wkey && a.from == "feeorder" && a.fromid == Model.id).FirstOrDefault();
            if(Pay != null)
            {
                // When either the payment or the order still looks unpaid, PayCheck is run and the
                // order is reloaded so Model reflects the database after the check.
                if (Pay.paytime == 0 || Model.ispay == 0)
                {
                    Pay.PayCheck(icommon);
                    db.Entry(Model).Reload();
                }
            }

            if (Model.ispay > 0)
            {
                statetext = "已支付";
                stateclolr = "#4caf50";
                if (Pay != null)
                {
                    // Unlike the list, code 7 has its own label here, and unknown codes show
                    // nothing.
                    Wlniao.SwithCaseExtend.Switch(Pay.payway, (string v) => { payway = v; }).Case(1, "现金付款").Case(2, "刷卡交易").Case(3, "微信支付").Case(4, "支付宝付款").Case(5, "转账代扣").Case(6, "预缴抵扣").Case(7, "其他").Default(""); 
                }
                paytime = Pay == null || Pay.paytime == 0 ? "" : DateTools.FormatUnix(Pay.paytime, "yyyy-MM-dd");
            }
            else
            {
                statetext = "待支付";
                stateclolr = "#2ab6f5";
                // An unpaid order without a Pay record gets one created now; the pay link is set
                // only when creation succeeds.
                if (Pay == null)
                {
                    ApiResult<Models.Pay> pr = Models.Pay.ToPay(Model.wkey, "feeorder", Model.id, icommon);
                    if (pr.success)
                    {
                        Pay = pr.data;
                        payurl = "/wx/pay/" + Pay.id;
                    }
                }
                else
                {
                    payurl = "/wx/pay/" + Pay.id;
                }
            }
            Student Student = db.Student.Where(a => a.wkey == Model.wkey && a.id == Model.student).FirstOrDefault();
            ViewBag.Amount = (Model.fullprice - Model.discount).ToString("F2");
            ViewBag.Discount = Model.discount > 0 ? "已优惠 " + Model.discount.ToString("F2") + " 元" : "";
            ViewBag.Payway = payway;
            ViewBag.Step = statetext;
            ViewBag.Color = stateclolr;
            ViewBag.Student = Model.student;
            ViewBag.StudentId = Student.studentid;
            ViewBag.StudentName = Student.name;
            ViewBag.WePayUrl = payurl;
            ViewBag.OrganName = Wlniao.i.Organ.GetFullName(icommon, Model.organ);
            ViewBag.Create = DateTools.FormatUnix(Model.create, "yyyy-MM-dd HH:mm:ss");
            string html = ""; 
            // Detail lines are ordered by count, largest first, then by fee scale.
            var rows = db.FeeOrderDetail.Where(a => a.wkey == _wkey && a.feeorder == id).OrderByDescending(a => a.count).ThenBy(a => a.feescale).ToList();
            if(rows.Count > 0)
            {
                foreach(var row in rows)
                {
                    string montext = "";
                    // Both times must be ten characters; the first seven characters are the
                    // year-month part, so equal values show one value, equal prefixes show one
                    // month, and different prefixes show a month range.
                    if(row.begintime.Length == 10 && row.endtime.Length == 10)
                    {
                        if(row.begintime == row.endtime)
                        {
                            montext = row.begintime;
                        }
                        else if(row.begintime.Substring(0,7) == row.endtime.Substring(0,7))
                        {
                            montext = row.begintime.Substring(0, 7) + "月";
                        }
                        else
                        {
                            montext = row.begintime.Substring(0, 7) + "月 至 " + row.endtime.Substring(0, 7) + "月";
                        }
                    }
                    html += "<tr>";
                    html += "  <td align=\"left\"><span class=\"right\">" + row.price.ToString("F2") + "</span>" + row.feescalename + "</td>";
                    // The count is shown with two decimals and ".00" is removed, so 3 shows as "3"
                    // and 1.5 as "1.50".
                    html += "  <td>" + row.count.ToString("F2").Replace(".00","") + "</td>";
                    html += "  <td></td>";
                    html += "  <td align=\"right\">" + row.amount.ToString("F2") + "</td>";
                    html += "</tr>";
                    html += "<tr>";
                    html += "  <td colspan=\"2\" align=\"left\">" + montext + "</td>";
                    // The remark is shown only on lines that have a discount.
                    html += "  <td colspan=\"2\" align=\"right\">" + (row.discount > 0 ? row.remark : "") + "</td>";
                    html += "</tr>";
                }
                ViewBag.HtmlList = html;
            }
            else
            {
                // An order without detail lines still fills the summary fields above but also
                // shows an error message.
                errorMsg = "订单详情加载失败";
            }
            return View();
        }
        #endregion
    }
}
