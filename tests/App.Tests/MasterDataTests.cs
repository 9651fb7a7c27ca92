/*
 * Checks the control panel and master-data pages (terms, classes, grades, staff, fee items,
 * students and enrolments) through the shared site fixture, signing in inside each test and
 * asserting on JSON replies. Most tests tag the rows they create with a random Key() and filter
 * the pagers by it. This keeps records left by other tests in the same collection from affecting
 * counts and ordering. Two tests sign in a weaker role, staff or viewer, to check that a change is
 * refused outside its organ or permission.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace App.Tests
{
    /// <summary>
    /// 控制面板与基础数据：学期、班级、年级、师资、缴费项目、学员、学员状态、入学
    /// </summary>
    [Collection("site")]
    public class MasterDataTests
    {
        private readonly Site site;
        public MasterDataTests(Site site) { this.site = site; }

        /// <summary>
        /// "M" plus the first 8 hex digits of a new Guid, used as a name, remark or number that
        /// only this test's rows carry.
        /// </summary>
        private static string Key() => "M" + Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Always requests page 1 with up to 50 rows, enough for the handful of keyed rows each
        /// test creates.
        /// </summary>
        private JArray Rows(HttpClient browser, string path) => (JArray)site.Json(browser, path + "&page=1&rows=50")["rows"];

        [Fact]
        public void ControlPanelLinksThePagesAndEachPageOpens()
        {
            var admin = site.SignIn(Site.Super);
            var control = site.Get(admin, "/control");
            foreach (var page in new[] { "term", "classes", "grade", "staff", "feescale", "student", "entrance" })
            {
                // The control page must link each master-data page by its exact root-relative
                // path.
                Assert.Contains("<a href=\"/" + page + "\">", control);
                // Each page is only checked for the pager call its grid makes, not for its data.
                Assert.Contains("?do=pager", site.Get(admin, "/" + page));
            }
            Assert.Contains("缴费代码", site.Page(admin, "/feescale"));
        }

        [Fact]
        public void TermsListByYearThenTermAndOnlyAnInactiveOneIsDeleted()
        {
            var admin = site.SignIn(Site.Super);
            var key = Key();
            foreach (var (year, term) in new[] { (2031, 1), (2031, 3), (2032, 2), (2031, 2) })
                Site.Ok(site.Json(admin, "/term?do=set", ("year", year.ToString()), ("term", term.ToString()), ("remarks", key)));
            var rows = Rows(admin, "/term?do=pager&key=" + key);
            // Rows come back by year descending, then by term descending: 2032-2 first, then
            // 2031-3, 2031-2 and 2031-1.
            Assert.Equal(new[] { "2032-2", "2031-3", "2031-2", "2031-1" }, rows.Select(r => r["year"] + "-" + r["term"]));
            var list = site.Json(admin, "/term?do=list")["list"].Where(t => (string)t["remarks"] == key).Select(t => (string)t["name"]);
            // The list endpoint returns the same order and formats each name from its year and
            // term number.
            Assert.Equal(new[] { "2032年夏", "2031年秋", "2031年夏", "2031年春" }, list);

            string first = (string)rows[0]["id"], second = (string)rows[1]["id"];
            Site.Ok(site.Json(admin, "/term?do=use", ("id", first)));
            // After activation, the list's value field holds the active term's id.
            Assert.Equal(first, (string)site.Json(admin, "/term?do=list")["value"]);
            // The active term is protected from deletion; the other one is deleted and leaves 3 of
            // the 4 keyed terms.
            Assert.Equal("不能删除已激活的学期", (string)site.Json(admin, "/term?do=del", ("id", first))["message"]);
            Site.Ok(site.Json(admin, "/term?do=del", ("id", second)));
            Assert.Equal(3, Rows(admin, "/term?do=pager&key=" + key).Count);
        }

        [Fact]
        public void ClassesListByStateSortNameAndStayInTheirOrgan()
        {
            var admin = site.SignIn(Site.Super);
            var key = Key();
            foreach (var (name, state, sort) in new[] { ("甲", 1, 1), ("乙", 1, 2), ("丙", 0, 0), ("丁", 1, 2) })
                Site.Ok(site.Json(admin, "/classes?do=set", ("name", key + name), ("organ", "organ1"), ("state", state.ToString()), ("sort", sort.ToString())));
            var rows = Rows(admin, "/classes?do=pager&school=organ1&key=" + key);
            // The expected order puts the state 0 class first, then the two sort-2 classes, then
            // the sort-1 class; the key prefix is cut off to compare the suffixes.
            Assert.Equal(new[] { "丙", "丁", "乙", "甲" }, rows.Select(r => ((string)r["name"]).Substring(key.Length)));

            // rows[3] is the 甲 class, the last in that order.
            var id = (string)rows[3]["id"];
            // Changing a class's organ on edit is refused even for the super admin.
            Assert.Equal("提交失败，禁止修改班级所属校园", (string)site.Json(admin, "/classes?do=set&id=" + id, ("name", key + "甲"), ("organ", "organ2"))["message"]);
            Site.Ok(site.Json(admin, "/classes?do=set&id=" + id, ("name", key + "戊"), ("organ", "organ1"), ("state", "1"), ("remarks", "改名")));
            Assert.Equal("改名", (string)site.Json(admin, "/classes?do=get&id=" + id)["remarks"]);
            Site.Ok(site.Json(admin, "/classes?do=del&id=" + id));
            // Deleting the edited class leaves the other three keyed classes.
            Assert.Equal(3, Rows(admin, "/classes?do=pager&school=organ1&key=" + key).Count);
        }

        [Fact]
        public void GradeListShowsThePreviousTermsEnrolmentOfTheClass()
        {
            var admin = site.SignIn(Site.Super);
            var school = site.Seed(admin);
            var key = Key();
            Site.Ok(site.Json(admin, "/term?do=set", ("year", "2031"), ("term", "1"), ("remarks", key)));
            var next = (string)Rows(admin, "/term?do=pager&key=" + key)[0]["id"];
            Thread.Sleep(1100);
            // Assigns Grade-2 to the seeded class for the newly created term.
            Site.Ok(site.Json(admin, "/grade?do=set", ("term", next), ("classes", school.Classes), ("grade", "Grade-2")));
            Site.Ok(site.Json(admin, "/entrance?do=set", ("ids", school.Students[0]), ("term", next), ("classes", school.Classes), ("entertime", "2031-02-01 - 2031-07-31")));
            var pager = site.Json(admin, "/grade?do=pager&page=1&rows=10&school=organ1&term=" + next);
            var row = pager["rows"].Single(r => (string)r["cid"] == school.Classes);
            // The grade row id joins the class id and grade code with a colon.
            Assert.Equal(school.Classes + ":Grade-2", (string)row["id"]);
            // entrance counts the one student enrolled in the new term; pentrance shows 2 for the
            // previous term, and pcid links back to the same class.
            Assert.Equal(("1", "2"), ((string)row["entrance"], (string)row["pentrance"]));
            Assert.Equal(school.Classes, (string)row["pcid"]);
            // The row carries a list of 5 grades.
            Assert.Equal(5, row["grades"].Count());
        }

        [Fact]
        public void StaffAreAddedEditedAndDeleted()
        {
            var admin = site.SignIn(Site.Super);
            var key = Key();
            Site.Ok(site.Json(admin, "/staff?do=set", ("name", key), ("sex", "2"), ("type", "StaffType-JS"), ("organ", "organ1"), ("position", "班主任")));
            // The pager translates codes to labels: StaffType-JS shows as 教师 and sex 2 as 女.
            var row = Rows(admin, "/staff?do=pager&school=organ1&key=" + key).Single();
            Assert.Equal("教师", (string)row["type"]);
            Assert.Equal("女", (string)row["sex"]);
            var id = (string)row["id"];
            // Edits send the id as a capital-I "Id" query parameter, unlike the classes endpoints.
            Site.Ok(site.Json(admin, "/staff?do=set&Id=" + id, ("name", key), ("sex", "1"), ("type", "StaffType-ZG"), ("organ", "organ1")));
            // The get endpoint returns the raw type code rather than the label shown in the pager.
            Assert.Equal("StaffType-ZG", (string)site.Json(admin, "/staff?do=get&Id=" + id)["type"]);
            Site.Ok(site.Json(admin, "/staff?do=del&Id=" + id));
            Assert.Empty(Rows(admin, "/staff?do=pager&school=organ1&key=" + key));
        }

        [Fact]
        public void FeeItemsAreAddedEditedCopiedAndDeleted()
        {
            var admin = site.SignIn(Site.Super);
            var key = Key();
            // A non-numeric price is rejected before anything is saved.
            Assert.Equal("单价金额格式不对", (string)site.Json(admin, "/feescale?do=set", ("name", key), ("organ", "organ1"), ("price", "abc"))["message"]);
            Site.Ok(site.Json(admin, "/feescale?do=set", ("feenumber", "F1"), ("name", key), ("organ", "organ1"), ("price", "120")));
            var id = (string)Rows(admin, "/feescale?do=pager&school=organ1&key=" + key).Single()["id"];
            // A fractional price is stored and returned as a number, 150.5.
            Site.Ok(site.Json(admin, "/feescale?do=set&Id=" + id, ("feenumber", "F1"), ("name", key), ("organ", "organ1"), ("price", "150.5")));
            var item = site.Json(admin, "/feescale?do=get&Id=" + id);
            Assert.Equal(150.5, (double)item["price"]);
            // Posting every field of the fetched item except id creates a copy, so two rows share
            // the key.
            Site.Ok(site.Json(admin, "/feescale?do=set", item.Properties().Where(p => p.Name != "id").Select(p => (p.Name, (string)p.Value)).ToArray()));
            // Both rows list the price formatted to two decimals.
            Assert.Equal(new[] { "150.50", "150.50" }, Rows(admin, "/feescale?do=pager&school=organ1&key=" + key).Select(r => (string)r["price"]));
            // The tree endpoint returns a raw JSON array, read with Get and parsed directly.
            Assert.Contains(JArray.Parse(site.Get(admin, "/feescale?do=tree&organ=organ1")), t => (string)t["id"] == id);

            var deleted = site.Json(admin, "/feescale?do=del", ("Id", id));
            Assert.True((bool)deleted["success"]);
            Assert.Equal("提交成功，缴费项目已删除", (string)deleted["message"]);
            // Deleting by Id removes one of the two copies, leaving a single row.
            Assert.Single(Rows(admin, "/feescale?do=pager&school=organ1&key=" + key));
        }

        [Fact]
        public void StaffOfOneOrganIsRefusedOnTheOther()
        {
            var admin = site.SignIn(Site.Super);
            var staff = site.SignIn(Site.Staff);
            var key = Key();
            // The admin creates a class, staff member and fee item in organ2, where the staff
            // login does not belong.
            Site.Ok(site.Json(admin, "/classes?do=set", ("name", key), ("organ", "organ2"), ("state", "1")));
            Site.Ok(site.Json(admin, "/staff?do=set", ("name", key), ("sex", "1"), ("type", "StaffType-JS"), ("organ", "organ2")));
            Site.Ok(site.Json(admin, "/feescale?do=set", ("name", key), ("organ", "organ2"), ("price", "1")));
            var classes = (string)Rows(admin, "/classes?do=pager&school=organ2&key=" + key).Single()["id"];
            var person = (string)Rows(admin, "/staff?do=pager&school=organ2&key=" + key).Single()["id"];
            var fee = (string)Rows(admin, "/feescale?do=pager&school=organ2&key=" + key).Single()["id"];

            foreach (var path in new[] { "/classes?do=set", "/staff?do=set", "/feescale?do=set" })
                Assert.Equal("您暂无进行当前操作的权限", (string)site.Json(staff, path, ("name", key), ("sex", "1"), ("type", "StaffType-JS"), ("organ", "organ2"), ("price", "1"))["message"]);
            Assert.Equal("您暂无进行当前操作的权限", (string)site.Json(staff, "/classes?do=del&id=" + classes)["message"]);
            Assert.Equal("您暂无进行当前操作的权限", (string)site.Json(staff, "/staff?do=del&Id=" + person)["message"]);
            Assert.Equal("您暂无进行当前操作的权限", (string)site.Json(staff, "/feescale?do=del&Id=" + fee)["message"]);
            Site.Ok(site.Json(admin, "/term?do=set", ("year", "2031"), ("term", "1"), ("remarks", key)));
            var term = (string)Rows(admin, "/term?do=pager&key=" + key).Single()["id"];
            // Assigning a grade to the organ2 class is refused as well.
            Assert.Equal("您暂无进行当前操作的权限", (string)site.Json(staff, "/grade?do=set", ("term", term), ("classes", classes), ("grade", "Grade-1"))["message"]);
            // The same staff login can create a class in organ1, so the refusals come from the
            // organ and not from the action itself.
            Site.Ok(site.Json(staff, "/classes?do=set", ("name", key), ("organ", "organ1"), ("state", "1")));
        }

        [Fact]
        public void StudentNeedsAValidMobileAndALockedOneIsNotDeleted()
        {
            var admin = site.SignIn(Site.Super);
            var key = Key();
            (string, string)[] student(string mobile) => new[] { ("name", key), ("sex", "2"), ("organ", "organ1"), ("idnumber", "110101201801021234"), ("studentid", key), ("relationship1", "Relationship-2"), ("telnumber1", mobile) };
            // The 7-digit mobile is rejected; only the end of the message is fixed, because its
            // beginning varies.
            Assert.EndsWith("的手机号码格式错误，请返回修改", (string)site.Json(admin, "/student?do=set", student("1380000"))["message"]);
            Site.Ok(site.Json(admin, "/student?do=set", student("13800000001")));
            var row = Rows(admin, "/student?do=pager&school=organ1&state=-1&sex=-1&key=" + key).Single();
            // The pager shows Relationship-2 as 妈妈.
            Assert.Equal("妈妈", (string)row["relationship1"]);
            var id = (string)row["id"];
            Site.Ok(site.Json(admin, "/student?do=lock", ("Id", id)));
            Assert.Equal("记录已上锁，禁止删除", (string)site.Json(admin, "/student?do=del", ("Id", id))["message"]);
            Site.Ok(site.Json(admin, "/student?do=lock", ("Id", id)));
            Site.Ok(site.Json(admin, "/student?do=del", ("Id", id)));
            Assert.Empty(Rows(admin, "/student?do=pager&school=organ1&state=-1&sex=-1&key=" + key));
        }

        [Fact]
        public void StudentIsSuspendedTransferredAndGraduated()
        {
            var admin = site.SignIn(Site.Super);
            var school = site.Seed(admin);
            var id = school.Students[0];
            // state=-1 and sex=-1 widen the pager so the student is found whatever its state.
            string state() => (string)Rows(admin, "/student?do=pager&school=organ1&state=-1&sex=-1&classes=").Single(r => (string)r["id"] == id)["state"];
            Assert.Equal("1", state());
            // stop, out and end set the state to 0, 2 and 3 in turn, each checked right after the
            // call.
            foreach (var (action, expected) in new[] { ("stop", "0"), ("out", "2"), ("end", "3") })
            {
                Site.Ok(site.Json(admin, "/student?do=" + action, ("Id", id)));
                Assert.Equal(expected, state());
            }
            // Once graduated, the student is no longer offered as a choice in the enrolment query.
            Assert.DoesNotContain(JArray.Parse(site.Get(admin, "/entrance?do=query&organ=organ1")), s => (string)s["value"] == id);
        }

        [Fact]
        public void NewFeeOrderForAStudentTakesTheEnrolmentRangeOrLinksToPrepayment()
        {
            var admin = site.SignIn(Site.Super);
            var school = site.Seed(admin);
            var page = site.Page(admin, "/newfeeorder?student=" + school.Students[0]);
            // For an enrolled student, the new-order form is prefilled with the seeded enrolment
            // range, 2030-09-01 to 2031-01-31.
            Assert.Contains("value=\"2030-09-01\"", page);
            Assert.Contains("value=\"2031-01-31\"", page);
            var key = Key();
            Site.Ok(site.Json(admin, "/student?do=set", ("name", key), ("sex", "1"), ("organ", "organ1"), ("idnumber", key), ("studentid", key), ("telnumber1", "13900000000")));
            var student = (string)Rows(admin, "/student?do=pager&school=organ1&state=-1&sex=-1&key=" + key).Single()["id"];
            // A student with no enrolment gets a link to the prepayment page instead of an order
            // form.
            Assert.Contains("学员暂未入学，请使用 <a href=\"/retainer?student=" + student + "\"", site.Get(admin, "/newfeeorder?student=" + student));
            Assert.Contains("/retainer?do=pager", site.Get(admin, "/retainer?student=" + student));
        }

        [Fact]
        public void TwoStudentsAreEnrolledListedLockedAndRemoved()
        {
            var admin = site.SignIn(Site.Super);
            var school = site.Seed(admin);
            var key = Key();
            Site.Ok(site.Json(admin, "/term?do=set", ("year", "2031"), ("term", "2"), ("remarks", key)));
            var term = (string)Rows(admin, "/term?do=pager&key=" + key)[0]["id"];
            string enrol(string ids, string time) => (string)site.Json(admin, "/entrance?do=set", ("ids", ids), ("term", term), ("classes", school.Classes), ("entertime", time))["message"];
            // Enrolment with no student ids is refused with a message instead of saving an empty
            // record.
            Assert.Equal("入学人员未选择，请选择", enrol("", "2031-09-01"));
            Assert.Equal("提交成功，入学信息已保存", enrol(school.Students[0], "2031-09-01"));
            Assert.Equal("提交成功，入学信息已保存", enrol(school.Students[1], "2031-10-01"));
            var rows = Rows(admin, "/entrance?do=pager&organ=organ1&term=" + term);
            // Enrolments list by entry time descending, so the second student, entered on
            // 2031-10-01, comes first.
            Assert.Equal(new[] { "2031-10-01", "2031-09-01" }, rows.Select(r => (string)r["entertime"]));

            string first = (string)rows[0]["id"], second = (string)rows[1]["id"];
            // The viewer login cannot lock enrolments, and this leaves the second record unlocked
            // for removal.
            Assert.Equal("您没有权限执行此操作", (string)site.Json(site.SignIn(Site.Viewer), "/entrance?do=lock", ("id", second))["message"]);
            Site.Ok(site.Json(admin, "/entrance?do=lock", ("id", first)));
            // The first listed record, now locked, is refused for removal; the unlocked one is
            // removed.
            Assert.Equal("记录已上锁，禁止移除", (string)site.Json(admin, "/entrance?do=remove", ("Id", first))["message"]);
            Site.Ok(site.Json(admin, "/entrance?do=remove", ("Id", second)));
            // Filtering by class and term then shows only the remaining locked enrolment.
            Assert.Single(Rows(admin, "/entrance?do=pager&classes=" + school.Classes + "&term=" + term));
        }
    }
}
