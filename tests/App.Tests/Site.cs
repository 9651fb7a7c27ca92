using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using Xunit;

namespace App.Tests
{
    /// <summary>
    /// 在回环地址上以进程启动 iCenter 替身与应用（新建的 MariaDB 库），并按用户的方式完成安装
    /// </summary>
    public class Site : IDisposable
    {
        public const string Token = "icenter-demo-token";
        /// <summary>
        /// The sids of three iCenter accounts. In these tests Super can do everything, Staff is
        /// refused some writes and organ2 reports, and Viewer cannot export.
        /// </summary>
        public const string Super = "a1000000000000001", Staff = "a1000000000000002", Viewer = "a1000000000000003";
        public string ICenter { get; }
        public string App { get; }
        public string FirstCheck { get; }
        public string FirstEnroll { get; }
        /// <summary>应用所用测试库的连接串</summary>
        public string Database { get; }
        /// <summary>
        /// Every started process is kept here so that Dispose can kill it.
        /// </summary>
        private readonly List<Process> processes = new List<Process>();

        public Site()
        {
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "src", "app", "app.csproj"))) root = Path.GetDirectoryName(root);
            // The build configuration of the children follows the tests' own output path. The
            // check uses forward slashes, so it only matches that separator.
            var config = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
            ICenter = Start(Path.Combine(root, "stubs", "iCenter"), "iCenter.dll", config, null);
            // The TEST_DB environment variable overrides the default local server connection.
            var db = Environment.GetEnvironmentVariable("TEST_DB") ?? "Server=127.0.0.1;Port=3306;User=root;Password=;CharSet=utf8mb4";
            // A timestamp plus a random number from 0 to 999 gives each run its own database name.
            Database = db + ";Database=school_test_" + DateTime.Now.ToString("MMddHHmmss") + Random.Shared.Next(1000);
            App = Start(Path.Combine(root, "src", "app"), "app.dll", config, Database);
            // The check runs before the enroll. Both raw replies are kept for PlatformTests to
            // assert.
            FirstCheck = Get(Browser(), "/install?do=check&ihost=" + Uri.EscapeDataString(ICenter) + "&token=" + Token);
            FirstEnroll = Get(Browser(), "/enroll?ihost=" + Uri.EscapeDataString(ICenter) + "&token=" + Token);
        }

        private string Start(string dir, string dll, string config, string connection)
        {
            // Binding port 0 lets the OS pick a free port. The listener is stopped at once so that
            // the child process can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(dir, "bin", config, "net10.0", dll));
            info.ArgumentList.Add("--urls");
            info.ArgumentList.Add(url);
            // The double underscore maps to the ConnectionStrings:MyContext configuration key in
            // ASP.NET Core. iCenter is started without it.
            if (connection != null) info.Environment["ConnectionStrings__MyContext"] = connection;
            var process = Process.Start(info);
            // Both pipes are read asynchronously so that the child does not block on a full
            // buffer. Standard output is discarded, and standard error is echoed with the dll
            // name.
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) Console.Error.WriteLine(dll + ": " + e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            processes.Add(process);
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            // Polls up to 120 times with 500 ms pauses, about a minute in total. Any HTTP response
            // counts as started, and a process that has exited fails the wait at once.
            for (var i = 0; i < 120; i++)
            {
                try { client.GetAsync(url + "/").GetAwaiter().GetResult(); return url; }
                catch (HttpRequestException) { Assert.False(process.HasExited, dll + " exited"); Thread.Sleep(500); }
            }
            throw new TimeoutException(dll + " did not start");
        }

        /// <summary>
        /// 一个浏览器：保存 Cookie，不自动跟随跳转
        /// </summary>
        public HttpClient Browser()
        {
            // Each call gets its own cookie container, so sessions never leak between browsers.
            // BaseAddress lets callers pass app-relative paths.
            return new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(App) };
        }
        /// <summary>
        /// 打开一个需登录的页面：跳到 iCenter 登录，选账号后带 session 跳回并打开该页
        /// </summary>
        public HttpClient SignIn(string sid, string path = "/control")
        {
            var browser = Browser();
            // Requesting the page without a session must redirect to the iCenter login.
            var login = browser.GetAsync(path).Result.Headers.Location;
            Assert.StartsWith(ICenter + "/login?back=", login.ToString());
            using var icenter = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            var page = icenter.GetStringAsync(login).Result;
            // Picks the link on the login page whose href starts with /login/ and the sid. It is
            // HTML-decoded before use because attribute values escape & as &amp;.
            var link = Regex.Match(page, "href=\"(/login/" + sid + "[^\"]*)\"").Groups[1].Value;
            var back = icenter.GetAsync(ICenter + WebUtility.HtmlDecode(link)).Result.Headers.Location;
            // iCenter redirects back to the requested path with the session. Opening that URL in
            // the browser stores the app's cookie, and a 200 confirms the sign-in.
            Assert.StartsWith(App + path, back.ToString());
            Assert.Equal(HttpStatusCode.OK, browser.GetAsync(back).Result.StatusCode);
            return browser;
        }
        /// <summary>
        /// Blocks on the result, and GetStringAsync throws on a non-success status.
        /// </summary>
        public string Get(HttpClient browser, string path) => browser.GetStringAsync(path).Result;
        /// <summary>页面文字（Razor 把中文写成字符实体，先解码）</summary>
        public string Page(HttpClient browser, string path) => WebUtility.HtmlDecode(Get(browser, path));
        /// <summary>
        /// Fails with the reply's message as the assertion text unless success is true.
        /// </summary>
        public static JObject Ok(JObject result) { Assert.True((bool?)result["success"] == true, (string)result["message"]); return result; }
        /// <summary>
        /// Always sends a POST, even when only query parameters are given. An empty form then posts
        /// an empty body.
        /// </summary>
        public JObject Json(HttpClient browser, string path, params (string, string)[] form)
        {
            var response = browser.PostAsync(path, new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)))).Result;
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        public class School { public string Term, Classes, FeeScale; public string[] Students; }
        /// <summary>
        /// 经应用自己的接口建一套数据：设为当前的新学期、阳光幼儿园的一个班（本学期年级）、两名报到该班的在读学员（家长电话 mobile）、一个单价 100 的缴费项目
        /// </summary>
        public School Seed(HttpClient admin, string mobile = "13900000000")
        {
            // A random name makes every key unique, so find can take the first row of a key search
            // as this seed's own record.
            var name = "S" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string find(string path, string key) => (string)Json(admin, path + "&page=1&rows=10&key=" + key)["rows"][0]["id"];
            Ok(Json(admin, "/term?do=set", ("year", "2030"), ("term", "1"), ("remarks", name)));
            var school = new School { Term = find("/term?do=pager", name) };
            // The new term is made current before the class, grade and students are created.
            Ok(Json(admin, "/term?do=use&id=" + school.Term));
            Ok(Json(admin, "/classes?do=set", ("name", name), ("organ", "organ1"), ("state", "1")));
            school.Classes = find("/classes?do=pager&school=organ1", name);
            Ok(Json(admin, "/grade?do=set", ("term", school.Term), ("classes", school.Classes), ("grade", "Grade-1")));
            school.Students = new[] { "甲", "乙" }.Select(child =>
            {
                Ok(Json(admin, "/student?do=set", ("name", name + child), ("sex", "1"), ("organ", "organ1"), ("idnumber", name + child), ("studentid", name + child), ("parentname1", "李爸爸"), ("telnumber1", mobile)));
                return find("/student?do=pager&school=organ1&state=-1&sex=-1", name + child);
            }).ToArray();
            // The students are enrolled into the class together, by a comma-joined list of ids.
            Ok(Json(admin, "/student?do=entrance", ("ids", string.Join(",", school.Students)), ("classes", school.Classes), ("entertime", "2030-09-01 - 2031-01-31")));
            school.FeeScale = FeeScale(admin, name + "保育费", "100");
            return school;
        }
        /// <summary>在阳光幼儿园加一个缴费项目，返回其编号</summary>
        public string FeeScale(HttpClient admin, string name, string price)
        {
            Ok(Json(admin, "/feescale?do=set", ("name", name), ("organ", "organ1"), ("price", price)));
            // The new item's id is found by searching the pager for its name and taking the first
            // row.
            return (string)Json(admin, "/feescale?do=pager&school=organ1&page=1&rows=10&key=" + name)["rows"][0]["id"];
        }

        /// <summary>为一名学员生成缴费单（data 为“项目#数量#期间”，多项以 ## 相连），返回缴费单编号</summary>
        public string Order(HttpClient admin, School school, string student, string data)
        {
            // The create reply's data field is returned as the order id.
            return (string)Ok(Json(admin, "/newfeeorder?do=create&student=" + student, ("organ", "organ1"), ("classes", school.Classes), ("students", student), ("data", data)))["data"];
        }

        /// <summary>从测试库直接删去学员记录（应用自己只做软删除）</summary>
        public void DeleteStudents(params string[] ids)
        {
            using var db = new MySqlConnection(Database);
            db.Open();
            foreach (var id in ids)
            {
                // Deletes by id, bypassing the app. The assertion requires exactly one removed row
                // per id.
                var command = new MySqlCommand("DELETE FROM Student WHERE id = @id", db);
                command.Parameters.AddWithValue("@id", id);
                Assert.Equal(1, command.ExecuteNonQuery());
            }
        }

        public void Dispose()
        {
            // Kills each whole process tree. Errors, such as a process that has already ended, are
            // ignored.
            foreach (var process in processes) { try { process.Kill(true); } catch { } }
        }
    }

    /// <summary>
    /// Ties the site collection to a single shared Site instance for every class marked with it.
    /// </summary>
    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<Site> { }
}
