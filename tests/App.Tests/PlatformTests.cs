using Xunit;

namespace App.Tests
{
    /// <summary>
    /// 平台：连接 iCenter、安装登记、域名验证文件、登录与权限
    /// </summary>
    [Collection("site")]
    public class PlatformTests
    {
        private readonly Site site;
        public PlatformTests(Site site) { this.site = site; }

        [Fact]
        public void InstallCheckAcceptsOnlyTheRightTokenOfAReachableICenter()
        {
            var browser = site.Browser();
            // Fixture clients never follow redirects, so the Location header of the root response
            // is compared directly.
            Assert.Equal("/install", site.SignIn(Site.Super).GetAsync("/").Result.Headers.Location.ToString());
            Assert.Contains("name=\"token\"", site.Get(browser, "/install"));
            Assert.Equal("{\"success\":true,\"message\":\"" + site.ICenter + "\"}", site.FirstCheck);
            // Local helper that posts ihost and token to the check endpoint and returns only the
            // message. The calls below cover a wrong token, an empty token, a host on port 1 where
            // nothing listens, and the right pair.
            string check(string host, string token) => (string)site.Json(browser, "/install?do=check", ("ihost", host), ("token", token))["message"];
            Assert.Equal("Token参数配置错误，请重新配置", check(site.ICenter, "wrong"));
            Assert.Equal("Token参数未配置，请配置Token参数", check(site.ICenter, ""));
            Assert.Equal("请输入有效的iCenter服务器地址", check("http://127.0.0.1:1", Site.Token));
            Assert.StartsWith("应用已安装", check(site.ICenter, Site.Token));
        }

        [Fact]
        public void EnrollRegistersMenusAndAuthoritiesOnce()
        {
            Assert.Contains("应用部署成功", site.FirstEnroll);
            var home = site.Get(new HttpClient(), site.ICenter + "/");
            Assert.Contains("<a href=\"" + site.App + "/charge\">缴费管理</a>", home);
            Assert.Contains("报表查看（School_Report）", home);
            // With the right token, enrolling again reports the app as already installed instead
            // of registering it twice. A wrong token is still rejected at this step.
            Assert.Contains("此应用已安装", site.Get(site.Browser(), "/enroll?ihost=" + Uri.EscapeDataString(site.ICenter) + "&token=" + Site.Token));
            Assert.Contains("Token参数配置错误", site.Get(site.Browser(), "/enroll?ihost=" + Uri.EscapeDataString(site.ICenter) + "&token=wrong"));
        }

        [Fact]
        public void VerifyFileAnswersItsCode()
        {
            Assert.Equal("Zx81ab", site.Get(site.Browser(), "/MP_verify_Zx81ab.txt"));
        }

        [Fact]
        public void TermsNeedSignInAndAuthority()
        {
            var anonymous = site.Browser();
            // An anonymous page request redirects to the iCenter login with a back parameter,
            // while an anonymous JSON write answers success false.
            Assert.StartsWith(site.ICenter + "/login?back=", anonymous.GetAsync("/term").Result.Headers.Location.ToString());
            Assert.False((bool)site.Json(anonymous, "/term?do=set", ("year", "2026"), ("term", "1"))["success"]);

            var staff = site.SignIn(Site.Staff);
            // Staff can sign in but lacks the term authority, so the write comes back as a refusal
            // message rather than a redirect.
            var refused = site.Json(staff, "/term?do=set", ("year", "2026"), ("term", "1"));
            Assert.Equal("您没有权限执行此操作", (string)refused["message"]);

            var admin = site.SignIn(Site.Super);
            Assert.Contains("<a href=\"/term\">学期管理</a>", site.Get(admin, "/control"));
            Assert.Equal("提交成功，数据已更新", (string)site.Json(admin, "/term?do=set", ("year", "2031"), ("term", "2"), ("remarks", "平台测试学期"))["message"]);
            // The key filter matches the unique remarks, so exactly one row is expected even
            // though other tests add terms to the same database.
            var pager = site.Json(admin, "/term?do=pager&page=1&rows=10&key=平台测试学期");
            Assert.Equal(1, (int)pager["total"]);
            Assert.Equal(2031, (int)pager["rows"][0]["year"]);
        }
    }
}
