// 框架替身（stand-in）：代替不可获得的 Wlniao 框架的控制器基类与特性，只含项目代码调用的成员。
// 登录由 iCenter 替身完成：iCenter 把 session 交回（查询参数，之后存入 Cookie），基类再向 iCenter 换取账号与权限。
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Wlniao.Mvc
{
    /// <summary>
    /// 标记无需登录的 Action
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class NoLoginAttribute : Attribute { }
    /// <summary>
    /// 标记匿名访问的 Action
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class LogoutAttribute : Attribute { }

    public static class myJson
    {
        /// <summary>失败：{success:false, message}</summary>
        public class Error { public Error(string message) { this.message = message; } public bool success { get; } public string message { get; } }
        /// <summary>{success, message}</summary>
        public class Success<T1, T2> { public Success(T1 success, T2 message) { this.success = success; this.message = message; } public T1 success { get; } public T2 message { get; } }
    }

    /// <summary>
    /// 控制器基类：请求参数读取与错误信息
    /// </summary>
    public class XCoreController : Controller
    {
        /// <summary>
        /// 子操作（请求参数 do），未提供时为 ""
        /// </summary>
        protected string method = "";
        /// <summary>
        /// 错误信息：非空时以错误页（do= 调用时为 {success:false,message}）代替结果
        /// </summary>
        protected string errorMsg = "";
        protected string errorTitle = "提示";
        protected string errorIcon = "/icons/error.svg";
        protected (string controller, string action) route;

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            method = GetRequest("do", "");
            route = (context.RouteData.Values["controller"]?.ToString() ?? "", context.RouteData.Values["action"]?.ToString() ?? "");
            base.OnActionExecuting(context);
        }
        public override void OnActionExecuted(ActionExecutedContext context)
        {
            if (!string.IsNullOrEmpty(errorMsg))
            {
                context.Result = ErrorResult(errorMsg);
            }
            base.OnActionExecuted(context);
        }
        internal IActionResult ErrorResult(string message)
        {
            if (!string.IsNullOrEmpty(method))
            {
                return Json(new { success = false, message });
            }
            return new ContentResult
            {
                ContentType = "text/html;charset=utf-8",
                Content = ("<html><head><title>{{errorTitle}}</title><meta charset=\"UTF-8\"/><meta name=\"viewport\" content=\"width=device-width,initial-scale=1,user-scalable=0\"/></head><body onselectstart=\"return false;\" style=\"text-align:center;background:#f9f9f9;\"><div><img src=\"{{errorIcon}}\" style=\"width:9rem;margin-top:9rem;\"></div><div style=\"color:#999999;font-family:微软雅黑;padding:1rem;\">{{errorMsg}}</div></body></html>").Replace("{{errorTitle}}", errorTitle).Replace("{{errorIcon}}", errorIcon).Replace("{{errorMsg}}", message)
            };
        }
        /// <summary>
        /// 读取请求参数（先查询串后表单），去除首尾空白，未提供时为默认值
        /// </summary>
        protected string GetRequest(string name, string defaultValue = "")
        {
            return GetRequestNoSecurity(name, defaultValue).Trim();
        }
        /// <summary>
        /// 读取原始请求参数
        /// </summary>
        protected string GetRequestNoSecurity(string name, string defaultValue = "")
        {
            if (Request.Query.ContainsKey(name))
            {
                return Request.Query[name].ToString();
            }
            if (Request.HasFormContentType && Request.Form.ContainsKey(name))
            {
                return Request.Form[name].ToString();
            }
            return defaultValue;
        }
        /// <summary>
        /// 读取整数参数，无效时为 0
        /// </summary>
        protected int GetRequestInt(string name)
        {
            return int.TryParse(GetRequest(name, ""), out var value) ? value : 0;
        }
        /// <summary>
        /// 请求正文
        /// </summary>
        protected string GetPostString()
        {
            Request.EnableBuffering();
            Request.Body.Position = 0;
            var text = new System.IO.StreamReader(Request.Body).ReadToEndAsync().GetAwaiter().GetResult();
            Request.Body.Position = 0;
            return text;
        }
        protected string GetCookies(string name)
        {
            return Request.Cookies[name] ?? "";
        }
        protected string UserAgent { get { return Request.Headers.UserAgent.ToString(); } }
        /// <summary>
        /// 当前访问地址
        /// </summary>
        internal string CurrentUrl { get { return Request.Scheme + "://" + Request.Host + Request.Path + Request.QueryString; } }
        /// <summary>
        /// 已安装的 iCenter；未安装时转到安装页
        /// </summary>
        internal bool Connect(ActionExecutingContext context, out Wlniao.i.iCommon icommon)
        {
            icommon = Wlniao.i.iCommon.Create(Wlniao.i.iCommon.Installed, true);
            if (icommon == null || string.IsNullOrEmpty(icommon.wKey))
            {
                context.Result = string.IsNullOrEmpty(method) ? Redirect("/install") : Json(new { success = false, message = "应用暂未安装，请先安装" });
                return false;
            }
            return true;
        }
        /// <summary>
        /// 当前登录：session 由 iCenter 交回（查询参数），存入名为 cookie 的 Cookie；无效时转到 iCenter 登录页
        /// </summary>
        internal SessionAccount SignIn(ActionExecutingContext context, Wlniao.i.iCommon icommon, string cookie, string loginUrl)
        {
            var session = GetRequest("session", "");
            if (string.IsNullOrEmpty(session))
            {
                session = GetCookies(cookie);
            }
            else
            {
                Response.Cookies.Append(cookie, session, new CookieOptions { HttpOnly = true });
            }
            var account = string.IsNullOrEmpty(session) ? null : icommon.Get<SessionAccount>("session", ("session", session));
            if (account == null || string.IsNullOrEmpty(account.sid))
            {
                context.Result = string.IsNullOrEmpty(method) ? Redirect(loginUrl + "?back=" + Uri.EscapeDataString(CurrentUrl)) : Json(new { success = false, message = "登录已失效，请重新登录" });
                return null;
            }
            return account;
        }
    }

    /// <summary>
    /// iCenter 登录会话对应的账号与权限
    /// </summary>
    internal class SessionAccount
    {
        public string sid { get; set; }
        public string name { get; set; }
        public bool super { get; set; }
        /// <summary>
        /// 可管理的机构，"*" 为全部
        /// </summary>
        public List<string> organs { get; set; } = new List<string>();
        /// <summary>
        /// 拥有的权限代码，"*" 为全部
        /// </summary>
        public List<string> authorities { get; set; } = new List<string>();
    }
}

namespace Wlniao.i
{
    using Wlniao.Mvc;

    /// <summary>
    /// 管理端控制器基类：租户、登录账号与权限
    /// </summary>
    public class iController : XCoreController
    {
        protected string _wkey = "";
        protected string _sid = "";
        protected iCommon icommon;
        private SessionAccount account;

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            base.OnActionExecuting(context);
            if (Connect(context, out icommon))
            {
                _wkey = icommon.wKey;
                account = SignIn(context, icommon, "session", icommon.BaseUrl + "/login");
                _sid = account?.sid ?? "";
            }
        }
        /// <summary>
        /// 是否拥有权限（code 可为逗号分隔的多个，任一即可；拥有 code_ 开头的子权限即拥有 code；"Super" 为超级管理员）
        /// </summary>
        protected bool Permission(string code, string sid = "")
        {
            if (account == null || (!string.IsNullOrEmpty(sid) && sid != _sid))
            {
                return false;
            }
            if (code == "Super" || account.super)
            {
                return account.super;
            }
            return account.authorities.Contains("*") || code.Split(',').Any(c => account.authorities.Any(a => a == c.Trim() || a.StartsWith(c.Trim() + "_")));
        }
        /// <summary>
        /// 是否在指定机构拥有权限（organ 为 "organs" 时指任一机构）
        /// </summary>
        protected bool PermissionOrgan(string organ, string code, string sid = "")
        {
            if (!Permission(code, sid))
            {
                return false;
            }
            return account.super || account.organs.Contains("*") || (organ == "organs" ? account.organs.Count > 0 : account.organs.Contains(organ));
        }
        protected IActionResult NoPermission(bool fullscreen = true)
        {
            return ErrorResult("您没有权限执行此操作");
        }
        protected IActionResult JsonStr(string json)
        {
            return Content(json, "application/json");
        }
    }

    /// <summary>
    /// 微信端（家长）控制器基类：用户中心登录
    /// </summary>
    public class ucController : XCoreController
    {
        protected string _wkey = "";
        protected string _sid = "";
        /// <summary>
        /// iCenter 用户中心（登录）地址
        /// </summary>
        protected string _ucenter = "";
        protected iCommon icommon;

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            base.OnActionExecuting(context);
            if (Connect(context, out icommon))
            {
                _wkey = icommon.wKey;
                _ucenter = icommon.BaseUrl + "/ucenter";
                var noLogin = (context.ActionDescriptor as ControllerActionDescriptor)?.MethodInfo.IsDefined(typeof(NoLoginAttribute), true) == true;
                if (!noLogin)
                {
                    _sid = SignIn(context, icommon, "wxsid", _ucenter)?.sid ?? "";
                }
                else if (Request.Query.ContainsKey("session"))
                {
                    Response.Cookies.Append("wxsid", GetRequest("session"), new CookieOptions { HttpOnly = true });
                }
            }
        }
    }
}
