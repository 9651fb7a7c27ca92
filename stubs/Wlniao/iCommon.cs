// 框架替身（stand-in）：代替不可获得的 iCenter 客户端，是 stubs/iCenter 替身服务器的真实 HTTP 客户端，只含项目代码调用的成员。
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Wlniao.i
{
    /// <summary>
    /// iCenter 接口客户端
    /// </summary>
    public class iCommon
    {
        /// <summary>
        /// 本模块在 iCenter 中的应用代码
        /// </summary>
        public static string iApp = "school";
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private static readonly ConcurrentDictionary<string, string> tokens = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// 最近登记 token 的 iCenter（即已安装的 iCenter）
        /// </summary>
        internal static string Installed { get; private set; } = "";

        public string Host { get; private set; }
        public string wKey { get; private set; } = "";
        public string iToken { get; private set; } = "";
        public bool Https { get; private set; }
        public string iMessage { get; private set; } = "";
        public DateTime iRegister { get; set; } = DateTime.MinValue;
        internal string BaseUrl { get { return (Https ? "https://" : "http://") + Host; } }

        /// <summary>
        /// 登记各 iCenter 的 token（key 为 Host）
        /// </summary>
        public static void SetToken(KeyValuePair<string, string>[] list)
        {
            foreach (var kv in list)
            {
                tokens[kv.Key] = kv.Value;
                Installed = kv.Key;
            }
        }
        /// <summary>
        /// 使用已登记的 token（useToken 为 true）或不带 token 连接 iCenter
        /// </summary>
        public static iCommon Create(string host, bool useToken)
        {
            return Create(host, useToken && host != null && tokens.TryGetValue(host, out var token) ? token : "");
        }
        /// <summary>
        /// 连接 iCenter 并校验 token；地址无效或无法连接时返回 null
        /// </summary>
        public static iCommon Create(string host, string token)
        {
            if (string.IsNullOrEmpty(host) || !Uri.TryCreate(host.Contains("://") ? host : "http://" + host, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
            {
                return null;
            }
            var ic = new iCommon { Host = uri.Authority + uri.AbsolutePath.TrimEnd('/'), Https = uri.Scheme == "https", iToken = token ?? "" };
            var result = ic.Call<JObject>(HttpMethod.Get, "check", null, ("app", iApp));
            if (result == null)
            {
                return null;
            }
            ic.iMessage = result.message ?? "";
            if (result.data != null)
            {
                ic.wKey = (string)result.data["wkey"] ?? "";
                var register = (long?)result.data["register"] ?? 0;
                ic.iRegister = register > 0 ? DateTools.Convert(register) : DateTime.MinValue;
            }
            return ic;
        }

        /// <summary>
        /// 调用 iCenter 接口 /api/{path}；无法连接时返回 null
        /// </summary>
        internal ApiResult<T> Call<T>(HttpMethod method, string path, string body, params (string key, string value)[] query)
        {
            var url = BaseUrl + "/api/" + path + "?" + string.Join("&", query.Select(kv => kv.key + "=" + Uri.EscapeDataString(kv.value ?? "")));
            var request = new HttpRequestMessage(method, url);
            request.Headers.Add("token", iToken);
            if (body != null)
            {
                request.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
            }
            try
            {
                var response = http.Send(request);
                var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                return JsonConvert.DeserializeObject<ApiResult<T>>(text);
            }
            catch (Exception ex)
            {
                Wlniao.Log.Loger.Error("iCenter " + path + ": " + ex.Message);
                return null;
            }
        }
        internal T Get<T>(string path, params (string key, string value)[] query)
        {
            var result = Call<T>(HttpMethod.Get, path, null, query);
            return result != null && result.success ? result.data : default(T);
        }

        /// <summary>
        /// 字段显示名称（可由机构自定义）
        /// </summary>
        public string GetLabel(string key, string defaultValue)
        {
            var label = Get<string>("label", ("key", key));
            return string.IsNullOrEmpty(label) ? defaultValue : label;
        }
        /// <summary>
        /// 读取机构设置，未设置时返回默认值
        /// </summary>
        public string Setting(string key, string defaultValue)
        {
            return Get<string>("setting", ("key", key)) ?? defaultValue;
        }
        /// <summary>
        /// 保存机构设置
        /// </summary>
        public bool SetSetting(string key, string value)
        {
            return Call<string>(HttpMethod.Post, "setting", null, ("key", key), ("value", value))?.success == true;
        }
        /// <summary>
        /// 应用在 iCenter 登记的访问地址
        /// </summary>
        public string AppHost(string app)
        {
            return Get<string>("apphost", ("app", app)) ?? "";
        }
        public string GetFullName(string organ)
        {
            return Organ.GetFullName(this, organ);
        }
        public ApiResult<T> Post<T>(string controller, string action, string body, KeyValuePair<string, string>[] query)
        {
            return Call<T>(HttpMethod.Post, controller + "/" + action, body, query.Select(kv => (kv.Key, kv.Value)).ToArray())
                ?? new ApiResult<T> { message = "iCenter 连接失败" };
        }
        /// <summary>
        /// 微信扫码支付下单，data 含 code_url
        /// </summary>
        public ApiResult<object> NewWxQrPay(string payid, double amount, string body, string notifyUrl)
        {
            return Call<object>(HttpMethod.Post, "wxpay/native", JsonConvert.SerializeObject(new { payid, amount, body, notify = notifyUrl }))
                ?? new ApiResult<object> { message = "iCenter 连接失败" };
        }
        /// <summary>
        /// 微信公众号（JSAPI）支付下单，data 为 JSAPI 参数
        /// </summary>
        public ApiResult<object> NewWxMpPay(string payid, double amount, string body, string openid, string ip, string notifyUrl)
        {
            return Call<object>(HttpMethod.Post, "wxpay/jsapi", JsonConvert.SerializeObject(new { payid, amount, body, openid, ip, notify = notifyUrl }))
                ?? new ApiResult<object> { message = "iCenter 连接失败" };
        }
        /// <summary>
        /// 查询微信支付订单（按商户订单号）
        /// </summary>
        public ApiResult<WxPayOrder> QueryWxPay(string payid)
        {
            return Call<WxPayOrder>(HttpMethod.Get, "wxpay/query", null, ("payid", payid)) ?? new ApiResult<WxPayOrder> { message = "iCenter 连接失败" };
        }
    }

    /// <summary>
    /// 微信支付订单查询结果
    /// </summary>
    public class WxPayOrder
    {
        public string transaction_id { get; set; }
        /// <summary>
        /// 支付时间（Unix 时间戳）
        /// </summary>
        public long PayTime { get; set; }
        /// <summary>
        /// 金额（分）
        /// </summary>
        public int total_fee { get; set; }
        public string openid { get; set; }
    }

    /// <summary>
    /// 平台枚举
    /// </summary>
    public class Enum
    {
        public string key { get; set; }
        public string label { get; set; }
        public string description { get; set; }
        /// <summary>
        /// 下级枚举（key 为 parent-*）
        /// </summary>
        public static List<Enum> GetList(iCommon icommon, string parent)
        {
            return icommon.Get<List<Enum>>("enum", ("parent", parent));
        }
        public static string GetName(iCommon icommon, string key)
        {
            return icommon.Get<List<Enum>>("enum", ("key", key))?.Select(e => e.label).FirstOrDefault() ?? "";
        }
    }

    /// <summary>
    /// 机构（校园）
    /// </summary>
    public static class Organ
    {
        public static string GetFullName(iCommon icommon, string organ)
        {
            return (string)icommon.Get<JObject>("organ", ("id", organ))?["fullname"] ?? "";
        }
        public static string GetName(iCommon icommon, string organ)
        {
            return (string)icommon.Get<JObject>("organ", ("id", organ))?["name"] ?? "";
        }
    }

    /// <summary>
    /// 管理账号
    /// </summary>
    public static class Account
    {
        public static string GetName(iCommon icommon, string sid)
        {
            return (string)icommon.Get<JObject>("account", ("sid", sid))?["name"] ?? "";
        }
    }

    /// <summary>
    /// 用户中心的用户
    /// </summary>
    public class User
    {
        public string sid { get; set; }
        public string mobile { get; set; }
        public static User Get(iCommon icommon, string value, string field)
        {
            return icommon.Get<User>("user", ("field", field), ("value", value));
        }
    }

    /// <summary>
    /// 应用菜单
    /// </summary>
    public class AppMenu
    {
        public int sort { get; set; }
        public string code { get; set; }
        public string name { get; set; }
        public string link { get; set; }
        public string icon { get; set; }
        public string authority { get; set; }
    }

    /// <summary>
    /// 权限定义
    /// </summary>
    public class Authority
    {
        public int type { get; set; }
        public string code { get; set; }
        public string name { get; set; }
        public string description { get; set; }
    }
}
