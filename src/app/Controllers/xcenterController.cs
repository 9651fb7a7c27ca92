/*
 * Handles the exchange between this application and an iCenter server: it echoes
 * domain-verification codes, checks a server address and token, registers the app's menus, enum
 * values and permissions, and answers payment notifications. The install action with the check
 * method parses the submitted address and reports, as JSON, whether installation can go ahead. The
 * enroll action repeats the address and token lookup and, when the returned key is numeric, posts
 * the app definition to the server. Each path that resolves a server stores its host, key, token
 * and scheme through Models.Token.Set before replying. wx_notice reloads a stored payment by id,
 * asks its server to check it, and replies with a SUCCESS or FAIL XML body.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc.Filters;
using Wlniao;
using Wlniao.i;
using Wlniao.Mvc;
using Wlniao.Text;

namespace App.Controllers
{
    /// <summary>
    /// Controller for the iCenter handshake and payment callbacks; the request helpers, the method
    /// value and errorMsg it uses come from XCoreController.
    /// </summary>
    public class xcenterController : XCoreController
    {
        /// <summary>
        /// 域名绑定验证文件
        /// </summary>
        [Logout]
        public IActionResult verify(string filename)
        {
            // The code is read from the raw request path rather than from the filename parameter.
            var path = Request.Path.Value;
            // Takes everything after "verify_" and removes every ".txt", e.g.
            // "/verify_abc123.txt": IndexOf gives 1, plus 7 is 8, leaving "abc123.txt" and then
            // "abc123".
            var code = path.Substring(path.IndexOf("verify_") + 7).Replace(".txt", "");
            // Returns the bare code as plain text.
            return Content(code);
        }

        /// <summary>
        /// 执行应用期出及安装操作
        /// 当指定token不可用或过期时，需要重新完成此操作
        /// 完成操作后会获得有效的token
        /// </summary>
        [Route("install")]
        public IActionResult install()
        {
            // Only a request whose method value is "check" runs the lookup; any other request gets
            // the install page.
            if (method == "check")
            {
                // Both values are read without the security filtering that GetRequest applies.
                var ihost = GetRequestNoSecurity("ihost", "");
                var token = GetRequestNoSecurity("token", "");
                // Drops any query string, but only when the '?' comes after the first character.
                if (ihost.IndexOf('?') > 0)
                {
                    // For example "host.example/a?x=1" becomes "host.example/a".
                    ihost = ihost.Substring(0, ihost.IndexOf('?'));
                }
                // Splitting on both "://" and "/" with empty entries removed collapses repeated
                // and trailing slashes.
                var ihostArr = ihost.Split(new string[] { "://", "/" }, StringSplitOptions.RemoveEmptyEntries);
                ihost = ihost.IndexOf("://") > 0 ? ihostArr[0] + "://" + StringUtil.Join("/", ihostArr.Skip(1).ToArray()) : StringUtil.Join("/", ihostArr);
                // An empty token picks the Create overload that takes a bool; otherwise the
                // submitted token is passed in.
                var icommon = string.IsNullOrEmpty(token) ? iCommon.Create(ihost, false) : iCommon.Create(ihost, token);
                // A null result means the address did not resolve to a server, so the user is
                // asked for a valid iCenter address.
                if (icommon == null)
                {
                    return Json(new q<string>("请输入有效的iCenter服务器地址"));
                }
                else if (!string.IsNullOrEmpty(icommon.wKey) && StringUtil.IsNumber(icommon.wKey) && icommon.iRegister == DateTime.MinValue)
                {
                    //可以直接执行应用安装
                    Models.Token.Set(icommon.Host, icommon.wKey, icommon.iToken, icommon.Https ? 1 : 0, false);
                    // A numeric wKey with iRegister still at DateTime.MinValue counts as ready;
                    // the reply carries true and the normalized address for the page to continue
                    // with.
                    return Json(new cc<bool, string>(true, ihost));
                }
                else if (icommon.iMessage == "install")
                {
                    //已安装
                    Models.Token.Set(icommon.Host, icommon.wKey, icommon.iToken, icommon.Https ? 1 : 0, false);
                    return Json(new q<string>("应用已安装，请先前往 " + (icommon.Host.IndexOf("://") > 0 ? icommon.Host : "http://" + icommon.Host) + " 移除" + iCommon.iApp + "模块"));
                }
                else if (icommon.iMessage == "Token参数未配置，请先配置或注册")
                {
                    // These two branches match the server's messages exactly and swap in shorter
                    // prompts; any other wording reaches the final branch unchanged.
                    return Json(new q<string>("Token参数未配置，请配置Token参数"));
                }
                else if (icommon.iMessage == "Token参数配置错误，请重新配置或注册")
                {
                    // Same mapping for a token the server reports as wrongly configured.
                    return Json(new q<string>("Token参数配置错误，请重新配置"));
                }
                else
                {
                    // Passes any other server message straight to the caller.
                    return Json(new q<string>(icommon.iMessage));
                }
            }
            // Renders the install page when no check was requested.
            return View();
        }

        /// <summary>
        /// 执行应用期出及安装操作
        /// 当指定token不可用或过期时，需要重新完成此操作
        /// 完成操作后会获得有效的token
        /// </summary>
        [Route("enroll")]
        public IActionResult enroll()
        {
            // Unlike install, the address is used as submitted, with no query stripping or slash
            // clean-up.
            var ihost = GetRequestNoSecurity("ihost", "");
            var token = GetRequestNoSecurity("token", "");
            // Same overload choice as install: an empty token uses the bool overload.
            var icommon = string.IsNullOrEmpty(token) ? iCommon.Create(ihost, false) : iCommon.Create(ihost, token);
            if (icommon == null)
            {
                // Setting errorMsg leaves the method running on to the install view at the end.
                errorMsg = "请输入有效的iCenter服务器地址";
            }
            else if (icommon.iRegister > DateTime.Now && !string.IsNullOrEmpty(icommon.wKey) && StringUtil.IsNumber(icommon.wKey))
            {
                //已安装
                Models.Token.Set(icommon.Host, icommon.wKey, icommon.iToken, icommon.Https ? 1 : 0, false);
                // An iRegister later than now with a numeric wKey is treated as already installed;
                // the token is stored with a final false and the message links to the host.
                ViewBag.SuccessMessage = "此应用已安装，如需重新安装，请前往 <a href=\"" + (icommon.Host.IndexOf("://") > 0 ? icommon.Host : "http://" + icommon.Host) + "\">" + icommon.Host + "</a> 移除" + iCommon.iApp + "模块";
            }
            else if (!string.IsNullOrEmpty(icommon.wKey) && StringUtil.IsNumber(icommon.wKey))
            {
                //可以直接执行应用安装
                Models.Token.Set(icommon.Host, icommon.wKey, icommon.iToken, icommon.Https ? 1 : 0, true);
                // A numeric wKey with no future registration time leads to a full enrollment;
                // these three lists become the JSON body of the request.
                var menus = new List<AppMenu>();
                var enums = new List<Wlniao.i.Enum>();
                var auths = new List<Authority>();

                #region 可管理菜单
                // sort orders the menu entries; authority lists comma-separated permission codes,
                // most of which are declared in the permissions region below.
                menus.Add(new AppMenu() { sort = 1, code = "student", name = "学员管理", link = "/student" });
                menus.Add(new AppMenu() { sort = 6, code = "charge", name = "缴费管理", link = "/charge", icon = "/icons/jiaofei.svg", authority = "School_Charge,School_Retainer,School_FeeOrder,School_Pay" });
                menus.Add(new AppMenu() { sort = 7, code = "feeorder", name = "缴费清单", link = "/feeorder", icon = "/icons/feeorder.svg", authority = "School_Charge,School_Retainer,School_FeeOrder,School_Pay" });
                menus.Add(new AppMenu() { sort = 8, code = "feechart", name = "统计报表", link = "/feechart", icon = "chart", authority = "School_Report" });
                // Shares sort 8 with the report menu, so their order relative to each other is not
                // set by sort.
                menus.Add(new AppMenu() { sort = 8, code = "surveys", name = "调查管理", link = "/surveys", icon = "/icons/survey.svg", authority = "School_Survey" });
                menus.Add(new AppMenu() { sort = 9, code = "control", name = "控制面板", link = "/control", icon = "control", authority = "School_Control,Control" });
                #endregion

                #region 可管理枚举
                // Each group has a parent key whose description lists its choices, followed by
                // child keys written as parent key, hyphen, suffix.
                enums.Add(new Wlniao.i.Enum() { key = "Grade", label = "年级", description = "小班、中班、大班、托班" });
                enums.Add(new Wlniao.i.Enum() { key = "Grade-1", label = "小班", description = "" });
                enums.Add(new Wlniao.i.Enum() { key = "Grade-2", label = "中班", description = "" });
                enums.Add(new Wlniao.i.Enum() { key = "Grade-3", label = "大班", description = "" });
                enums.Add(new Wlniao.i.Enum() { key = "Grade-4", label = "托班", description = "" });

                // Fee purposes use letter suffixes instead of numbers.
                enums.Add(new Wlniao.i.Enum() { key = "Purpose", label = "用途", description = "保教费、伙食费、其它" });
                enums.Add(new Wlniao.i.Enum() { key = "Purpose-BJF", label = "保教费", description = "" });
                enums.Add(new Wlniao.i.Enum() { key = "Purpose-HSF", label = "伙食费", description = "" });
                enums.Add(new Wlniao.i.Enum() { key = "Purpose-Other", label = "其它", description = "" });

                enums.Add(new Wlniao.i.Enum() { key = "StaffType", label = "人员类型", description = "教师、职工、领导" });
                enums.Add(new Wlniao.i.Enum() { key = "StaffType-JS", label = "教师", description = "" });
                enums.Add(new Wlniao.i.Enum() { key = "StaffType-ZG", label = "职工", description = "" });
                enums.Add(new Wlniao.i.Enum() { key = "StaffType-LD", label = "领导", description = "" });

                // Relationship children run from 1 to 6, and 0 stands for other.
                enums.Add(new Wlniao.i.Enum() { key = "Relationship", label = "家长关系", description = "爸爸、妈妈、爷爷、奶奶" });
                enums.Add(new Wlniao.i.Enum() { key = "Relationship-1", label = "爸爸", description = "" });
                enums.Add(new Wlniao.i.Enum() { key = "Relationship-2", label = "妈妈", description = "" });
                enums.Add(new Wlniao.i.Enum() { key = "Relationship-3", label = "爷爷", description = "" });
                enums.Add(new Wlniao.i.Enum() { key = "Relationship-4", label = "奶奶", description = "" });
                enums.Add(new Wlniao.i.Enum() { key = "Relationship-5", label = "外公", description = "" });
                enums.Add(new Wlniao.i.Enum() { key = "Relationship-6", label = "外婆", description = "" });
                enums.Add(new Wlniao.i.Enum() { key = "Relationship-0", label = "其他", description = "" });

                // Question categories follow the same parent and child key pattern.
                enums.Add(new Wlniao.i.Enum() { key = "QuestionType", label = "问题分类", description = "教学工作、后勤管理、食堂管理、其他" });
                enums.Add(new Wlniao.i.Enum() { key = "QuestionType-1", label = "教学工作", description = "" });
                enums.Add(new Wlniao.i.Enum() { key = "QuestionType-2", label = "后勤管理", description = "" });
                enums.Add(new Wlniao.i.Enum() { key = "QuestionType-3", label = "食堂管理", description = "" });
                enums.Add(new Wlniao.i.Enum() { key = "QuestionType-4", label = "其他", description = "" });
                #endregion

                #region 可管理权限
                // Permissions are split into two groups by type, 1 for this block and 2 for the
                // next.
                auths.Add(new Authority() { type = 1, code = "School_Control", name = "访问控制面板", description = "是否可访问校园模块的控制面板功能" });
                auths.Add(new Authority() { type = 1, code = "School_Control_Term", name = "学期管理", description = "添加/启用/设置当前学期等" });
                auths.Add(new Authority() { type = 1, code = "School_ReportAll", name = "合并报表查看", description = "是否允许查看多校园合并后的报表数据" });
                auths.Add(new Authority() { type = 1, code = "School_Discount_VerifyAll", name = "审核全园优惠信息", description = "允许用户审核全园优惠信息" });
                auths.Add(new Authority() { type = 1, code = "School_Discount_DeleteVerify", name = "删除已审核优惠", description = "允许用户删除已审核的优惠信息" });
                auths.Add(new Authority() { type = 1, code = "School_Refund_VerifyAll", name = "审核全园退费申请", description = "允许用户审核全园退费申请" });
                auths.Add(new Authority() { type = 1, code = "School_Questionary_Editor", name = "问卷内容管理", description = "允许用户管理问卷内容" });
                auths.Add(new Authority() { type = 1, code = "School_Survey", name = "调查问卷管理", description = "管理及发布调查问卷" });

                // The type 2 block holds the student, fee, discount, refund, payment and report
                // permissions.
                auths.Add(new Authority() { type = 2, code = "School_Control_School", name = "班级/年级/师资管理", description = "管理校园班级/年级/师资信息" });
                auths.Add(new Authority() { type = 2, code = "School_FeeScale_Editor", name = "管理缴费项目", description = "允许用户新增/编辑缴费项目" });
                auths.Add(new Authority() { type = 2, code = "School_FeeScale_Delete", name = "删除缴费项目", description = "允许用户删除缴费项目" });
                auths.Add(new Authority() { type = 2, code = "School_Student", name = "查看学员信息", description = "可查看学员信息的公开内容" });
                auths.Add(new Authority() { type = 2, code = "School_Student_Editor", name = "管理学员信息", description = "添加/编辑学员信息" });
                auths.Add(new Authority() { type = 2, code = "School_Student_Verify", name = "锁定学员信息", description = "上锁/解锁学员信息" });
                auths.Add(new Authority() { type = 2, code = "School_Student_Delete", name = "删除学员信息", description = "允许删除学员信息" });
                auths.Add(new Authority() { type = 2, code = "School_Student_Entrance", name = "学员入学管理", description = "允许删除学员信息" });
                auths.Add(new Authority() { type = 2, code = "School_Charge", name = "缴费查看", description = "可查看学员的缴费信息" });
                auths.Add(new Authority() { type = 2, code = "School_Retainer", name = "查看预缴费信息", description = "可查看学员预缴费的记录" });
                auths.Add(new Authority() { type = 2, code = "School_Retainer_Editor", name = "管理预缴费信息", description = "允许生成预缴费订单" });
                auths.Add(new Authority() { type = 2, code = "School_Retainer_Verify", name = "锁定预缴费信息", description = "审核预缴费记录" });
                auths.Add(new Authority() { type = 2, code = "School_Retainer_Delete", name = "删除预缴费信息", description = "允许删除预缴费订单" });
                auths.Add(new Authority() { type = 2, code = "School_FeeOrder", name = "查看缴费清单", description = "可查看学员查看缴费清单" });
                auths.Add(new Authority() { type = 2, code = "School_FeeOrder_Create", name = "生成缴费清单", description = "允许生成学员缴费清单" });
                auths.Add(new Authority() { type = 2, code = "School_FeeOrder_Delete", name = "删除缴费清单", description = "允许删除学员缴费清单" });
                auths.Add(new Authority() { type = 2, code = "School_Discount_Delete", name = "删除优惠记录", description = "允许用户删除优惠信息" });
                auths.Add(new Authority() { type = 2, code = "School_Discount_Editor", name = "管理优惠信息", description = "允许用户管理优惠信息" });
                auths.Add(new Authority() { type = 2, code = "School_Discount_Verify", name = "审核优惠信息", description = "允许用户审核优惠信息" });
                auths.Add(new Authority() { type = 2, code = "School_Refund_Delete", name = "删除退费申请", description = "允许用户删除退费申请" });
                auths.Add(new Authority() { type = 2, code = "School_Refund_Editor", name = "管理退费申请", description = "允许用户管理退费申请" });
                auths.Add(new Authority() { type = 2, code = "School_Refund_Verify", name = "审核退费申请", description = "允许用户审核退费申请" });
                auths.Add(new Authority() { type = 2, code = "School_Pay_Confirm", name = "支付确认", description = "现金/刷卡收银及在线支付确认" });
                auths.Add(new Authority() { type = 2, code = "School_Pay_Verify", name = "支付审核", description = "对支付结果进行复审" });
                auths.Add(new Authority() { type = 2, code = "School_Report", name = "报表查看", description = "查看单一校园合并后的报表数据" });
                #endregion

                #region 执行安装
                // Serializes an anonymous object, so the JSON fields are named menus, enums and
                // auths; the key-value pairs send the app id from iCommon.iApp, a display name,
                // this request's Host header and author and website fields.
                var result = icommon.Post<string>("app", "enroll", Newtonsoft.Json.JsonConvert.SerializeObject(new { menus, enums, auths }), new KeyValuePair<string, string>[]
                {
                    new KeyValuePair<string, string>("app", iCommon.iApp),
                    new KeyValuePair<string, string>("name", "校园缴费"),
                    new KeyValuePair<string, string>("host", Request.Host.Value),
                    new KeyValuePair<string, string>("author", "Example Studio"),
                    new KeyValuePair<string, string>("website", "https://www.vendor.example")
                });
                #endregion
                // On success the token is stored again with a final true.
                if (result.success)
                {
                    Models.Token.Set(icommon.Host, icommon.wKey, icommon.iToken, icommon.Https ? 1 : 0, true);
                    // Moves iRegister 30 minutes ahead on this icommon object, the value the
                    // already-installed branch compares with the current time.
                    icommon.iRegister = DateTime.Now.AddMinutes(30);
                    // The return link uses https or http according to icommon.Https.
                    ViewBag.SuccessMessage = "应用部署成功，请返回 <a href=\"" + (icommon.Https ? "https://" : "http://") + icommon.Host + "\">" + icommon.Host + "</a> 使用";
                    // A caller that sends wln=true gets the plain text "success" instead of the
                    // rendered page.
                    if (GetRequest("wln", "") == "true")
                    {
                        return Content("success");
                    }
                }
                else
                {
                    // A failed post shows the server's message on the install page.
                    errorMsg = result.message;
                }

            }
            else
            {
                // Reached when wKey is empty or not numeric; the server's own message is shown.
                errorMsg = icommon.iMessage;
            }
            // Every path that does not return early renders the "install" view, not a view named
            // after enroll.
            return View("install");
        }
        /// <summary>
        /// 微信支付通知服务
        /// </summary>
        [Route("wx_notice/{id}")]
        public IActionResult wx_notice(string id)
        {
            // An empty id skips the lookup and gets the FAIL reply.
            if (!string.IsNullOrEmpty(id))
            {
                // The context is disposed when the method returns, after both lookups are done.
                using var ctx = new Models.MyContext();
                // Takes the first payment whose id matches; with no match the FAIL reply is sent.
                var pay = ctx.Pay.Where(m => m.id == id).FirstOrDefault();
                if (pay != null)
                {
                    // Finds the server host for the payment's wkey in the same context and passes
                    // an iCommon built from it to PayCheck.
                    var r = pay.PayCheck(iCommon.Create(Models.Token.GetHost(pay.wkey, ctx), true));
                    if (r.success)
                    {
                        // The reply uses the WeChat Pay notification format, with return_code and
                        // return_msg in CDATA sections.
                        return Content(string.Format(@"<xml>
                            <return_code><![CDATA[{0}]]></return_code>
                            <return_msg><![CDATA[{1}]]></return_msg>
                            </xml>", "SUCCESS", "通知处理成功"));
                    }
                }
            }
            // A missing id, a missing payment or a failed check all produce this FAIL body.
            return Content(string.Format(@"<xml>
                <return_code><![CDATA[{0}]]></return_code>
                <return_msg><![CDATA[{1}]]></return_msg>
                </xml>", "FAIL", "通知处理失败"));
        }
    }
}
