// 框架替身（stand-in）：代替不可获得的 Wlniao 框架的通用工具与结果包装，只含项目代码调用的成员。
using System;
using System.Globalization;
using System.Linq.Expressions;

namespace Wlniao
{
    /// <summary>
    /// 时间工具：Unix 时间戳（秒），按本机时区换算
    /// </summary>
    public static class DateTools
    {
        public static long GetUnix() { return DateTimeOffset.Now.ToUnixTimeSeconds(); }
        public static long GetUnix(DateTime time) { return (time.Kind == DateTimeKind.Utc ? new DateTimeOffset(time) : new DateTimeOffset(DateTime.SpecifyKind(time, DateTimeKind.Local))).ToUnixTimeSeconds(); }
        public static DateTime GetNow() { return DateTime.Now; }
        public static string Format(string format) { return DateTime.Now.ToString(format); }
        public static string FormatUnix(long unix, string format) { return Convert(unix).ToString(format); }
        public static DateTime Convert(long unix) { return DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime; }
        /// <summary>
        /// 解析时间字符串，无效时返回 DateTime.MinValue
        /// </summary>
        public static DateTime Convert(string str)
        {
            return DateTime.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time) ? time : DateTime.MinValue;
        }
    }

    /// <summary>
    /// 类型转换，无效时返回 0
    /// </summary>
    public static class Convert
    {
        public static int ToInt(string str) { return int.TryParse(str?.Trim(), out var v) ? v : 0; }
        public static double ToDouble(string str) { return double.TryParse(str?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0; }
    }

    /// <summary>
    /// 接口调用结果
    /// </summary>
    public class ApiResult<T>
    {
        public bool success { get; set; }
        public string message { get; set; }
        public T data { get; set; }
    }

    public static class StringExtend
    {
        /// <summary>
        /// 按任一分隔符拆分（默认为","），保留空项
        /// </summary>
        public static string[] SplitBy(this string str, params string[] separators)
        {
            if (string.IsNullOrEmpty(str)) { return new string[0]; }
            return str.Split(separators.Length == 0 ? new[] { "," } : separators, StringSplitOptions.None);
        }
        public static int ToInt(this string str) { return Convert.ToInt(str); }
        public static bool IsNotNullAndEmpty(string str) { return !string.IsNullOrEmpty(str); }
        /// <summary>
        /// 以 AndAlso 合并两个条件，参数重新绑定以便 EF 翻译
        /// </summary>
        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        {
            var body = new Rebind(right.Parameters[0], left.Parameters[0]).Visit(right.Body);
            return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(left.Body, body), left.Parameters);
        }
        private class Rebind : ExpressionVisitor
        {
            private readonly ParameterExpression from, to;
            public Rebind(ParameterExpression from, ParameterExpression to) { this.from = from; this.to = to; }
            protected override Expression VisitParameter(ParameterExpression node) { return node == from ? to : node; }
        }
    }

    /// <summary>
    /// 链式 switch：命中的 Case（或 Default）的文字交给 setter
    /// </summary>
    public class SwithCaseExtend
    {
        private int value;
        private bool matched;
        private Action<string> setter;
        public static SwithCaseExtend Switch(int value, Action<string> setter) { return new SwithCaseExtend { value = value, setter = setter }; }
        public SwithCaseExtend Case(int key, string text)
        {
            if (!matched && key == value) { matched = true; setter(text); }
            return this;
        }
        public void Default(string text) { if (!matched) { setter(text); } }
    }

    /// <summary>失败：{success:false, message}</summary>
    public class q<T> { public q(T message) { this.message = message; } public bool success { get; } public T message { get; } }
    /// <summary>{success, message}</summary>
    public class x<T1, T2> { public x(T1 success, T2 message) { this.success = success; this.message = message; } public T1 success { get; } public T2 message { get; } }
    /// <summary>{success, data}</summary>
    public class d<T> { public d(T data) { this.data = data; success = data is bool b ? b : data != null; } public bool success { get; } public T data { get; } }
    /// <summary>{success, message}</summary>
    public class cc<T1, T2> { public cc(T1 success, T2 message) { this.success = success; this.message = message; } public T1 success { get; } public T2 message { get; } }
    /// <summary>失败：{success:false, message}</summary>
    public class Suc<T> { public Suc(T message) { this.message = message; } public bool success { get; } public T message { get; } }
    /// <summary>{success, message}</summary>
    public class Suc<T1, T2> { public Suc(T1 success, T2 message) { this.success = success; this.message = message; } public T1 success { get; } public T2 message { get; } }
    /// <summary>{success, message, data}</summary>
    public class Suc<T1, T2, T3> { public Suc(T1 success, T2 message, T3 data) { this.success = success; this.message = message; this.data = data; } public T1 success { get; } public T2 message { get; } public T3 data { get; } }
}

namespace iServerLibrary
{
    /// <summary>失败：{success:false, message}</summary>
    public class XError<T> { public XError(T message) { this.message = message; } public bool success { get; } public T message { get; } }
    /// <summary>{success, message}</summary>
    public class XRet<T1, T2> { public XRet(T1 success, T2 message) { this.success = success; this.message = message; } public T1 success { get; } public T2 message { get; } }
}

// 项目代码只 using、不使用其中类型的命名空间
namespace Wlniao.XCore { internal class Placeholder { } }
namespace Wlniao.WeAPP { internal class Placeholder { } }
namespace Wlniao.WeAPP.KFAPI { internal class Placeholder { } }
namespace Wlniao.WeAPP.KFAPI.SYS { internal class Placeholder { } }
namespace Wlniao.WeAPP.KFAPI.USERDATA { internal class Placeholder { } }
namespace Wlniao.WeAPP.KFAPI.PUSHMESSAGE { internal class Placeholder { } }
namespace Wlniao.WeAPP.KFAPI.MEDIA { internal class Placeholder { } }
namespace Wlniao.Cache { internal class Placeholder { } }
namespace Wlniao.AppMsg { internal class Placeholder { } }
namespace Wlniao.Business { internal class Placeholder { } }
namespace Wlniao.Security { internal class Placeholder { } }
namespace Wlniao.Email { internal class Placeholder { } }
namespace Wlniao.Open { internal class Placeholder { } }
namespace Wlniao.Web { internal class Placeholder { } }
namespace Wlniao.Xml { internal class Placeholder { } }
