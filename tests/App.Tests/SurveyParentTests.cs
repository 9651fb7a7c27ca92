using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using Xunit;

namespace App.Tests
{
    /// <summary>
    /// 问卷调查与家长微信端：问卷、问题、选项、发布到班级，家长登录、孩子与余额、缴费清单、微信 JSAPI 支付、充值、填写问卷、退出
    /// </summary>
    [Collection("site")]
    public class SurveyParentTests
    {
        /// <summary>
        /// Mobile is the phone number given to seeded students. ParentSid is the account picked on
        /// the iCenter user-center page.
        /// </summary>
        private const string Mobile = "13800000001", ParentSid = "u1000000000000001";
        private readonly Site site;
        public SurveyParentTests(Site site) { this.site = site; }


        /// <summary>
        /// 家长在首页点“用户中心登录”：到 iCenter 用户中心选家长账号，带 session 回到首页
        /// </summary>
        private HttpClient Parent()
        {
            var browser = site.Browser();
            // The sign-in link on the /wx page points to the iCenter user center with back=clear.
            // It is found by regex on the decoded page text.
            var ucenter = Regex.Match(site.Page(browser, "/wx"), "href=\"(" + Regex.Escape(site.ICenter) + "/ucenter\\?back=clear[^\"]*)\"").Groups[1].Value;
            using var icenter = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            var link = Regex.Match(icenter.GetStringAsync(ucenter).Result, "href=\"(/login/" + ParentSid + "[^\"]*)\"").Groups[1].Value;
            var back = icenter.GetAsync(site.ICenter + WebUtility.HtmlDecode(link)).Result.Headers.Location;
            // iCenter redirects back to /wx with a session parameter. Following that redirect in
            // the cookie-keeping browser completes the sign-in.
            Assert.StartsWith(site.App + "/wx?session=", back.ToString());
            Assert.Equal(HttpStatusCode.OK, browser.GetAsync(back).Result.StatusCode);
            return browser;
        }

        /// <summary>
        /// 建问卷：第 10 题填写、第 2 题多选、第 1 题单选（倒序录入），选项 A/B，发布到种子数据的班级；返回调查编号与按序号排列的问题
        /// </summary>
        private (string survey, JToken questions) Publish(HttpClient admin, Site.School school)
        {
            var name = "问卷" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Site.Ok(site.Json(admin, "/questionary?do=set", ("name", name), ("categories", "教学,后勤")));
            var questionary = (string)site.Json(admin, "/questionary?do=pager&page=1&rows=10&key=" + name)["rows"][0]["id"];
            // Questions are entered in reverse index order. The pager is expected to return them
            // sorted by index, which the first test asserts.
            foreach (var (index, type, title) in new[] { ("10", "2", "建议"), ("2", "1", "喜欢哪些"), ("1", "0", "满意吗") })
                Site.Ok(site.Json(admin, "/question?do=set", ("questionary", questionary), ("index", index), ("type", type), ("title", title), ("category", "教学")));
            var questions = site.Json(admin, "/question?do=pager&page=1&rows=10&questionary=" + questionary)["rows"];
            // After sorting, the first two questions are the single- and multiple-choice ones.
            // Only these get options A and B, and the fill-in question gets none.
            foreach (var question in questions.Take(2))
                foreach (var (flag, title) in new[] { ("A", "满意"), ("B", "不满意") })
                    Site.Ok(site.Json(admin, "/questionoption?do=set", ("question", (string)question["id"]), ("flag", flag), ("title", title)));
            Site.Ok(site.Json(admin, "/surveys?do=set", ("title", name), ("questionary", questionary), ("organ", "organ1"), ("classes", school.Classes), ("state", "1")));
            // The survey is found by its unique title among up to 100 rows, since no key filter is
            // passed.
            var survey = site.Json(admin, "/surveys?do=pager&page=1&rows=100")["rows"].First(r => (string)r["title"] == name);
            return ((string)survey["id"], questions);
        }

        /// <summary>
        /// 为学员生成缴费单（保育费 2 个月），返回家长清单中这些学员的缴费单
        /// </summary>
        private JToken[] Orders(HttpClient admin, HttpClient parent, Site.School school, params string[] students)
        {
            Site.Ok(site.Json(admin, "/newfeeorder?do=create", ("organ", "organ1"), ("classes", school.Classes), ("students", string.Join(",", students)), ("data", school.FeeScale + "#2#2030-09-01 - 2030-10-31")));
            // The parent's list is filtered to the given students, because the same parent also
            // sees orders from other tests that seed with Mobile.
            return site.Json(parent, "/wx/orderlist?do=list&page=1&rows=100&state=-1")["rows"].Where(r => students.Contains((string)r["student"])).ToArray();
        }

        /// <summary>
        /// 打开 /wx/pay（带 openid）向 iCenter 下单，在 iCenter 付款页付款，再由 do=check 查询
        /// </summary>
        private JObject PayOnStandIn(HttpClient parent, string payPath)
        {
            // The payment page embeds the payurl in JSON, and the openid is passed as toolkitId.
            var payurl = Regex.Match(site.Get(parent, payPath + "?toolkitId=oParent0001"), "\"payurl\":\"([^\"]+)\"").Groups[1].Value;
            Assert.StartsWith(site.ICenter + "/wxpay?payid=", payurl);
            // Before payment, the check step reports the order as unpaid.
            Assert.Equal("订单暂未支付，请稍后再查询", (string)site.Json(parent, payPath + "?do=check")["message"]);
            using var payer = new HttpClient();
            var payid = Regex.Match(payer.GetStringAsync(payurl).Result, "name=\"payid\" value=\"([^\"]+)\"").Groups[1].Value;
            Assert.Contains("支付成功", payer.PostAsync(payurl, new FormUrlEncodedContent(new Dictionary<string, string> { ["payid"] = payid })).Result.Content.ReadAsStringAsync().Result);
            return site.Json(parent, payPath + "?do=check");
        }

        /// <summary>
        /// 已保存的答案（序号 → 选项标志或填写内容）。应用不再显示已提交的答案，故在测试库中读回
        /// </summary>
        private Dictionary<string, string> Answers(string survey)
        {
            using var db = new MySqlConnection(site.Database);
            db.Open();
            // Answers are keyed by question index. The flags and the input text are concatenated,
            // so an option answer yields its flags and a fill-in answer yields its text.
            var command = new MySqlCommand("SELECT `index`, CONCAT(flags, input) FROM SurveySubmitDetails WHERE surveys = @survey", db);
            command.Parameters.AddWithValue("@survey", survey);
            using var reader = command.ExecuteReader();
            var answers = new Dictionary<string, string>();
            while (reader.Read()) answers[reader.GetString(0)] = reader.GetString(1);
            return answers;
        }

        [Fact]
        public void QuestionnaireIsBuiltAndPublishedToOneClassByThoseAllowed()
        {
            var admin = site.SignIn(Site.Super, "/questionary");
            var school = site.Seed(admin, Mobile);
            var (survey, questions) = Publish(admin, school);
            Assert.Equal(new[] { "1", "2", "10" }, questions.Select(q => (string)q["index"]));
            Assert.Equal(new[] { "单选", "多选", "填写" }, questions.Select(q => (string)q["typename"]));
            // Question 0 after sorting is the single-choice one and has both options.
            Assert.Equal(2, (int)site.Json(admin, "/questionoption?do=pager&page=1&rows=10&question=" + questions[0]["id"])["total"]);
            Assert.Contains("教学", site.Page(admin, "/question?questionary=" + site.Json(admin, "/surveys?do=get&id=" + survey)["questionary"]));
            var row = site.Json(admin, "/surveys?do=pager&page=1&rows=100")["rows"].First(r => (string)r["id"] == survey);
            Assert.Equal("阳光幼儿园", (string)row["organ"]);
            Assert.Equal(1, (int)row["state"]);
            // A survey pointing at a questionary that does not exist is refused with its own
            // message.
            Assert.Equal("请先选择要发布的问卷", (string)site.Json(admin, "/surveys?do=set", ("title", "无问卷"), ("questionary", "none"), ("organ", "organ1"))["message"]);

            var staff = site.SignIn(Site.Staff);
            Assert.Equal("您没有权限执行此操作", (string)site.Json(staff, "/questionary?do=set", ("name", "王老师的问卷"))["message"]);
            Assert.Equal("您没有权限执行此操作", (string)site.Json(staff, "/surveys?do=set", ("title", "王老师的调查"), ("organ", "organ1"))["message"]);
            Assert.Equal("您没有权限执行此操作", (string)site.Json(staff, "/surveys?do=del", ("id", survey))["message"]);
        }

        [Fact]
        public void ParentOfAStudentInTheClassAnswersTheSurvey()
        {
            var admin = site.SignIn(Site.Super);
            var school = site.Seed(admin, Mobile);
            var (survey, questions) = Publish(admin, school);
            var parent = Parent();
            var page = site.Page(parent, "/wx/survey?surveyid=" + survey);
            // The parent page shows the questions in index order, labelled Q1, Q2 and Q10.
            Assert.Matches("Q1、.*Q2、.*Q10、", page);
            // The submitid is read from the page, and every save below posts against that same
            // submission.
            var save = "/wx/survey?do=save&surveyid=" + survey + "&submitid=" + Regex.Match(page, "submitid=([0-9a-f-]+)").Groups[1].Value;
            // Finds the input id of an option by the label text that follows it (A is the first
            // title, B the second) within the group named after the question id.
            string option(int question, string flag) => Regex.Match(page, "id=\"([0-9a-f-]+)\" type=\"(radio|checkbox)\" name=\"group_" + questions[question]["id"] + "\"[^>]*>\\s*<label[^>]*>" + (flag == "A" ? "满意" : "不满意") + "<").Groups[1].Value;
            // The JSON body lists the question ids, then maps each id to its answer. The
            // multiple-choice answer is a comma-joined list of option input ids, and the fill-in
            // answer is plain text.
            JObject post(string single) => JObject.Parse(parent.PostAsync(save, new StringContent(new JObject
            {
                ["questions"] = string.Join(",", questions.Select(q => (string)q["id"])),
                [(string)questions[0]["id"]] = single,
                [(string)questions[1]["id"]] = option(1, "A") + "," + option(1, "B"),
                [(string)questions[2]["id"]] = "多组织户外活动",
            }.ToString(), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
            // An empty single-choice answer is rejected first. The second post succeeds, and a
            // third post against the same submitid is refused as a duplicate.
            Assert.Equal("第1题暂未选择答案，请选择", (string)post("")["message"]);
            Assert.Equal("问卷调查提交成功", (string)post(option(0, "B"))["message"]);
            Assert.Equal("您的调查问卷已提交，请勿重复操作", (string)post(option(0, "A"))["message"]);
            var answers = Answers(survey);
            Assert.Equal("B", answers["1"]);
            // The multiple-choice flags are stored joined by |. They are sorted here because their
            // order is not asserted.
            Assert.Equal(new[] { "A", "B" }, answers["2"].Split('|').OrderBy(f => f));
            Assert.Equal("多组织户外活动", answers["10"]);

            // 另一孩子的答卷：孩子改为别家家长的电话后，原家长不能再提交
            save = "/wx/survey?do=save&surveyid=" + survey + "&submitid=" + Regex.Match(site.Page(parent, "/wx/survey?surveyid=" + survey), "submitid=([0-9a-f-]+)").Groups[1].Value;
            // Rewriting both students with another phone number removes this parent's link to
            // them.
            foreach (var id in school.Students)
            {
                var student = site.Json(admin, "/student?do=get&id=" + id);
                Site.Ok(site.Json(admin, "/student?do=set", ("Id", id), ("name", (string)student["name"]), ("sex", "1"), ("organ", "organ1"), ("idnumber", (string)student["idnumber"]), ("studentid", (string)student["studentid"]), ("telnumber1", "13900000000")));
            }
            // The parent is then no longer invited to the survey.
            Assert.Equal("您暂未受邀参与当前调查，请稍后再来", (string)post(option(0, "A"))["message"]);
        }

        [Fact]
        public void ParentSeesBothChildrenTheirOrdersAndBalance()
        {
            var admin = site.SignIn(Site.Super);
            var school = site.Seed(admin, Mobile);
            var parent = Parent();
            var orders = Orders(admin, parent, school, school.Students);
            Assert.Equal(2, orders.Length);
            // Each order is 2 months of the 100 fee, so 200.
            Assert.All(orders, o => { Assert.Equal("200.00", (string)o["fullprice"]); Assert.Equal("待支付", (string)o["statetext"]); });

            var child = site.Page(parent, "/wx/student?student=" + school.Students[0]);
            Assert.Contains("小班", child);
            Assert.Contains("<b id=\"balance\">0.00</b>", child);
            // The child page offers a switch to the sibling.
            Assert.Contains("Select('" + school.Students[1] + "')", child);

            var view = site.Page(parent, "/wx/orderview?id=" + orders[0]["id"]);
            Assert.Contains("保育费</td>", view);
            Assert.Contains("2030-09月 至 2030-10月", view);
            Assert.Matches("href=\"/wx/pay/[0-9a-f-]+\"", view);

            // 别家孩子的缴费单不向这位家长显示
            var other = site.Seed(admin);
            var foreign = site.Order(admin, other, other.Students[0], other.FeeScale + "#1#2030-09-01 - 2030-09-30");
            Assert.Contains("缴费清单无效", site.Page(parent, "/wx/orderview?id=" + foreign));
        }

        [Fact]
        public void JsapiPaymentThroughTheStandInSettlesTheOrder()
        {
            var admin = site.SignIn(Site.Super);
            var school = site.Seed(admin, Mobile);
            var parent = Parent();
            var order = (string)Orders(admin, parent, school, school.Students[0]).Single()["id"];
            var pay = Regex.Match(site.Get(parent, "/wx/orderview?id=" + order), "href=\"(/wx/pay/[0-9a-f-]+)\"").Groups[1].Value;
            // Outside WeChat the pay page shows a notice. PayOnStandIn still reaches the payment
            // by adding toolkitId.
            Assert.Contains("请在微信内访问此页面", site.Page(parent, pay));
            var paid = PayOnStandIn(parent, pay);
            // After payment the check answers with a link back to the order view.
            Assert.Equal("/wx/orderview?id=" + order, (string)paid["url"]);
            Assert.Contains("已支付 微信支付", site.Page(parent, "/wx/orderview?id=" + order));
            var row = site.Json(parent, "/wx/orderlist?do=list&page=1&rows=100&state=1")["rows"].Single(r => (string)r["id"] == order);
            // The paid amount of 200 equals the full price of the order.
            Assert.Equal("200.00", (string)row["paid"]);
        }

        [Fact]
        public void TopUpRaisesThePrepaidBalance()
        {
            var admin = site.SignIn(Site.Super);
            var student = site.Seed(admin, Mobile).Students[0];
            var parent = Parent();
            // A zero amount is refused before any payment is created.
            Assert.Equal("充值金额必须大于零", (string)site.Json(parent, "/wx/recharge?do=recharge", ("student", student), ("amount", "0"))["message"]);
            var recharge = site.Json(parent, "/wx/recharge?do=recharge", ("student", student), ("amount", "50.5"));
            // The recharge reply carries the payment path, and after payment the check returns the
            // student page as its url.
            Assert.Equal("/wx/student", (string)PayOnStandIn(parent, (string)recharge["url"])["url"]);
            // 50.5 is shown with two decimals as 50.50.
            Assert.Contains("<b id=\"balance\">50.50</b>", site.Get(parent, "/wx/student?student=" + student));
        }

        [Fact]
        public void SignOutClearsTheCookies()
        {
            var parent = Parent();
            var logout = parent.PostAsync("/wx/ajax?do=logout", null).Result;
            Assert.True((bool)JObject.Parse(logout.Content.ReadAsStringAsync().Result)["success"]);
            var cleared = logout.Headers.GetValues("Set-Cookie").ToArray();
            // Each of the three cookies is sent back empty with an expiry in 1970, which removes
            // it in the client.
            Assert.All(new[] { "wxsid=;", "session=;", "student=;" }, c => Assert.Contains(cleared, h => h.StartsWith(c) && h.Contains("1970")));
            // Without the cookies, the protected parent page redirects to the iCenter user center.
            Assert.StartsWith(site.ICenter + "/ucenter?back=", parent.GetAsync("/wx/student").Result.Headers.Location.ToString());
        }
    }
}
