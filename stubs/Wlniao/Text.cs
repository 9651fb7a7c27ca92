// 框架替身（stand-in）：代替不可获得的 Wlniao 框架的文本、分页、日志、序列化工具，只含项目代码调用的成员。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Wlniao.Text
{
    public static class StringUtil
    {
        public static bool IsNumber(string str) { return !string.IsNullOrEmpty(str) && str.All(char.IsAsciiDigit); }
        /// <summary>
        /// 中国大陆手机号
        /// </summary>
        public static bool IsMobile(string str) { return !string.IsNullOrEmpty(str) && Regex.IsMatch(str, @"^1[3-9]\d{9}$"); }
        public static string Join(string separator, string[] values) { return string.Join(separator, values); }
        /// <summary>
        /// 以"|"连接
        /// </summary>
        public static string Join(string[] values) { return string.Join("|", values); }
        /// <summary>
        /// 整数转中文数字；simple 为 false 时使用大写（壹贰叁），true 时使用小写（一二三）
        /// </summary>
        public static string ConvertToCHNNumber(int number, bool simple)
        {
            var digits = simple ? "零一二三四五六七八九" : "零壹贰叁肆伍陆柒捌玖";
            var units = simple ? new[] { "", "十", "百", "千" } : new[] { "", "拾", "佰", "仟" };
            var groups = new[] { "", "万", "亿" };
            var str = Math.Abs((long)number).ToString();
            if (str == "0") { return digits[0].ToString(); }
            var result = number < 0 ? "负" : "";
            var zero = false;
            var groupHasDigit = false;
            for (var i = 0; i < str.Length; i++)
            {
                var d = str[i] - '0';
                var pos = str.Length - 1 - i;
                if (d == 0)
                {
                    zero = true;
                }
                else
                {
                    if (zero && result.Length > 0 && result != "负") { result += digits[0]; }
                    result += digits[d] + units[pos % 4];
                    zero = false;
                    groupHasDigit = true;
                }
                if (pos % 4 == 0)
                {
                    if (groupHasDigit) { result += groups[pos / 4]; }
                    groupHasDigit = false;
                }
            }
            return result;
        }
        public static string UrlEncode(string str) { return Uri.EscapeDataString(str ?? ""); }
        /// <summary>
        /// 随机数字串
        /// </summary>
        public static string CreateRndStr(int length)
        {
            var chars = new char[length];
            for (var i = 0; i < length; i++) { chars[i] = (char)('0' + Random.Shared.Next(10)); }
            return new string(chars);
        }
        /// <summary>
        /// 拼音（简化：逐字取 GB2312 一级汉字的声母，小写）
        /// </summary>
        public static string Chs2PinyinSpell(string str) { return Chs2PinyinSplit(str).ToLower(); }
        /// <summary>
        /// 拼音首字母（GB2312 一级汉字按拼音排序，按区段取声母）
        /// </summary>
        public static string Chs2PinyinSplit(string str)
        {
            var gb = Wlniao.Caching.Encoding.GB2312;
            var bounds = new[] { 0xB0A1, 0xB0C5, 0xB2C1, 0xB4EE, 0xB6EA, 0xB7A2, 0xB8C1, 0xB9FE, 0xBBF7, 0xBFA6, 0xC0AC, 0xC2E8, 0xC4C3, 0xC5B6, 0xC5BE, 0xC6DA, 0xC8BB, 0xC8F6, 0xCBFA, 0xCDDA, 0xCEF4, 0xD1B9, 0xD4D1, 0xD7FA };
            var letters = "abcdefghjklmnopqrstwxyz";
            var result = "";
            foreach (var c in str ?? "")
            {
                var bytes = gb.GetBytes(c.ToString());
                var code = bytes.Length == 2 ? bytes[0] * 256 + bytes[1] : 0;
                var i = Array.FindLastIndex(bounds, b => code >= b);
                result += i >= 0 && i < letters.Length ? letters[i] : c;
            }
            return result.ToUpper();
        }
    }
}

namespace Wlniao.Data
{
    /// <summary>
    /// 分页数据
    /// </summary>
    public class Pager<T>
    {
        public int page { get; set; }
        public int size { get; set; }
        public int total { get; set; }
        public List<T> rows { get; set; } = new List<T>();
        public string message { get; set; }
        /// <summary>
        /// 页码（从 1 开始）
        /// </summary>
        public int index { get { return page < 1 ? 1 : page; } }
        public int skip { get { return (index - 1) * size; } }
    }
}

namespace Wlniao.Log
{
    public static class Loger
    {
        public static void Error(string message) { Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [error] " + message); }
    }
}

namespace Wlniao.Serialization
{
    public static class Json
    {
        public static string ToString(object obj) { return Newtonsoft.Json.JsonConvert.SerializeObject(obj); }
    }
}

namespace Wlniao.OpenApi
{
    public static class Tool
    {
        /// <summary>
        /// 本机地址（第一个非回环 IPv4）
        /// </summary>
        public static string GetIP()
        {
            var ip = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(a));
            return (ip ?? System.Net.IPAddress.Loopback).ToString();
        }
    }
}

namespace Wlniao.Caching
{
    public static class Encoding
    {
        /// <summary>
        /// GB2312 编码，不可用时为 null
        /// </summary>
        public static System.Text.Encoding GB2312
        {
            get
            {
                try
                {
                    System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                    return System.Text.Encoding.GetEncoding("GB2312");
                }
                catch { return null; }
            }
        }
    }
}
