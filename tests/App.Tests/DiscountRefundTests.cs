/*
 * Drives the fee module end to end through the site fixture. Each test signs in as the super
 * account, seeds a school, and posts forms to the discount, refund, retainer and payment
 * endpoints, then asserts the exact reply texts, listed rows and balance changes. Message, Rows
 * and Balance are the shared readers: the reply's message text, the first page of a list, and the
 * total prepaid balance of organ1. Balance checks compare against a reading taken before the
 * action, so they do not depend on what the store already holds. The discount verification switch
 * is turned on only inside a try block and is turned off again in its finally block.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace App.Tests
{
    /// <summary>
    /// 优惠、退费与预缴费：申请、送审、审核（含优惠审核开关）、退费转入预缴余额与作废、柜台收预缴款、提现审核、合计与删除
    /// </summary>
    [Collection("site")]
    public class DiscountRefundTests
    {
        private readonly Site site;
        public DiscountRefundTests(Site site) { this.site = site; }
        private string Message(HttpClient browser, string path, params (string, string)[] form) => (string)site.Json(browser, path, form)["message"];
        /// <summary>
        /// Appends the paging arguments, so the path must already carry a query string. Only the
        /// first ten rows come back, so tests that read rows[0] first narrow the list by student or
        /// by a unique key.
        /// </summary>
        private JArray Rows(HttpClient browser, string path) => (JArray)site.Json(browser, path + "&page=1&rows=10")["rows"];
        /// <summary>
        /// Reads the total from the message of /retainer?do=total for organ1. A message containing
        /// "总余额￥-120.50" gives the group "-120.50" and the result -120.5. A message without that
        /// text leaves the group empty, and double.Parse then throws.
        /// </summary>
        private double Balance(HttpClient admin) => double.Parse(Regex.Match(Message(admin, "/retainer?do=total", ("school", "organ1")), "总余额￥(-?[0-9.]+)").Groups[1].Value);

        [Fact]
        public void DiscountsByRateOrPriceAreCheckedListedAndDeleted()
        {
            var admin = site.SignIn(Site.Super);
            var school = site.Seed(admin);
            var student = school.Students[0];
            Assert.Contains("name=\"student\" value=\"" + student + "\"", site.Get(admin, "/discount?student=" + student));
            // Mode "0" takes quotiety as a rate and mode "1" takes it as a price. The values 1.2
            // and 100 are refused, while 0.8 and 80 are saved.
            string set(string mode, string quotiety) => Message(admin, "/discount?do=set", ("student", student), ("feescale", school.FeeScale), ("mode", mode), ("quotiety", quotiety), ("reasons", "优惠测试"));
            Assert.Equal("您填写的折扣无效", set("0", "1.2"));
            Assert.Equal("您填写的优惠价格无效", set("1", "100"));
            Assert.StartsWith("提交成功", set("0", "0.8"));
            Assert.StartsWith("提交成功", set("1", "80"));
            var rows = Rows(admin, "/discount?do=pager&student=" + student);
            // Ordinal sorting makes the check independent of list order: "8.0折" sorts before
            // "80.00元" because '.' (0x2E) is below '0' (0x30).
            Assert.Equal("8.0折,80.00元", string.Join(",", rows.Select(r => (string)r["quotiety"]).OrderBy(q => q, StringComparer.Ordinal)));
            // Either discount will do here, since after its deletion exactly one must remain.
            var id = (string)rows[0]["id"];
            // The staff account is denied deletion through deleteverify.
            Assert.Equal("您暂无进行当前操作的权限", Message(site.SignIn(Site.Staff), "/discount?do=deleteverify", ("id", id)));
            Assert.Equal("提交成功，记录已删除", Message(admin, "/discount?do=delete", ("id", id)));
            Assert.Single(Rows(admin, "/discount?do=pager&student=" + student));
        }

        [Fact]
        public void SubmittedDiscountsFollowTheVerificationSwitch()
        {
            var admin = site.SignIn(Site.Super);
            var school = site.Seed(admin);
            // Saves a discount whose reasons text doubles as a search key, then finds its id
            // through the pager's key filter.
            string add(string reasons)
            {
                Message(admin, "/discount?do=set", ("student", school.Students[1]), ("feescale", school.FeeScale), ("mode", "2"), ("quotiety", "10"), ("reasons", reasons));
                return (string)Rows(admin, "/discount?do=pager&student=" + school.Students[1] + "&key=" + reasons)[0]["id"];
            }
            // With the switch off, sending for review approves the discount at once.
            Assert.Equal("送审成功，申请已自动审核", Message(admin, "/discount?do=sendto", ("id", add("审核关"))));
            // Only the super account may change the switch.
            Assert.Equal("您暂无进行当前操作的权限", Message(site.SignIn(Site.Staff), "/discountall?do=open"));
            Assert.True((bool)site.Json(admin, "/discountall?do=open")["success"]);
            // The switch stays on only inside this block. The finally turns it off even when an
            // assertion fails, and the auto-approval step at the start of this test relies on that
            // when it runs again.
            try
            {
                Assert.Contains("data-do=\"stop\"", site.Get(admin, "/discountall"));
                var approved = add("审核开");
                // With the switch on, the same action leaves the record waiting until it is
                // verified.
                Assert.Equal("送审成功，请等候相关人员审核", Message(admin, "/discount?do=sendto", ("id", approved)));
                Assert.Equal("优惠申请审核成功", Message(admin, "/discountall?do=verify", ("id", approved)));
                var rejected = add("审核驳回");
                // The discount and discountall endpoints accept the same actions, so both are
                // exercised.
                Assert.Equal("送审成功，请等候相关人员审核", Message(admin, "/discountall?do=sendto", ("id", rejected)));
                Assert.Equal("优惠申请驳回成功", Message(admin, "/discount?do=reback", ("id", rejected)));
                // Once rejected, a record can no longer be verified.
                Assert.Equal("要审核的记录无效", Message(admin, "/discount?do=verify", ("id", rejected)));
                // The auto-approved and verified records both end in state 3, and the rejected one
                // in state 1.
                Assert.Equal("3,3,1", string.Join(",", new[] { "审核关", "审核开", "审核驳回" }.Select(k => (int)Rows(admin, "/discountall?do=pager&key=" + k)[0]["state"])));
            }
            finally
            {
                Assert.True((bool)site.Json(admin, "/discountall?do=stop")["success"]);
            }
            Assert.Contains("data-do=\"open\"", site.Get(admin, "/discountall"));
        }

        /// <summary>
        /// Posts a refund of 2 × 50 = 100 with the given payway and reasons. The query is appended
        /// to do=set so a test can send a second create value in the query string. The reasons text
        /// identifies the new row, whose id is returned.
        /// </summary>
        private string Refund(HttpClient admin, Site.School school, string reasons, string payway, string query = "", string create = "2025-06-01")
        {
            var result = site.Json(admin, "/refund?do=set" + query, ("student", school.Students[0]), ("organ", "organ1"), ("feescale", school.FeeScale), ("price", "50"), ("count", "2"), ("amount", "100"), ("payway", payway), ("reasons", reasons), ("create", create));
            // On failure, the server's message becomes the assertion text.
            Assert.True((bool)result["success"], (string)result["message"]);
            return (string)Rows(admin, "/refund?do=pager&student=" + school.Students[0] + "&key=" + reasons)[0]["id"];
        }

        [Fact]
        public void RefundsKeepTheirDateAndOnlyDraftsAreDeleted()
        {
            var admin = site.SignIn(Site.Super);
            var school = site.Seed(admin);
            Assert.Contains("name=\"student\" value=\"" + school.Students[0] + "\"", site.Get(admin, "/refund?student=" + school.Students[0]));
            // An amount of zero is refused before anything is saved.
            Assert.Equal("退费金额必须大于零", Message(admin, "/refund?do=set", ("student", school.Students[0]), ("organ", "organ1"), ("feescale", school.FeeScale), ("price", "50"), ("count", "1"), ("amount", "0"), ("reasons", "零"), ("create", "2025-06-01")));
            var draft = Refund(admin, school, "表单日期", "3");
            // This refund carries 2025-06-01 in the form and 2025-06-15 in the query. The list
            // below shows 06-15, so the query value wins.
            var sent = Refund(admin, school, "查询串日期", "3", "&create=2025-06-15");
            var rows = Rows(admin, "/refund?do=pager&student=" + school.Students[0]);
            // Dates come formatted as yyyy年MM月dd日, and sorting them removes any dependence on list
            // order.
            Assert.Equal("2025年06月01日,2025年06月15日", string.Join(",", rows.Select(r => (string)r["create"]).OrderBy(d => d)));
            Assert.Equal("送审成功，请等候相关人员审核", Message(admin, "/refund?do=sendto", ("id", sent)));
            // A record already sent for review cannot be deleted, while the unsent draft below
            // can.
            Assert.Equal("禁止删除已送审的记录", Message(admin, "/refundall?do=delete", ("id", sent)));
            Assert.Equal("提交成功，记录已删除", Message(admin, "/refund?do=delete", ("id", draft)));
            Assert.Single(Rows(admin, "/refund?do=pager&student=" + school.Students[0]));
        }

        [Fact]
        public void RefundToTheBalanceIsVoidedOnlyBySuper()
        {
            var admin = site.SignIn(Site.Super);
            var school = site.Seed(admin);
            var before = Balance(admin);
            // Payway "0" refunds into the prepaid balance, which grows by the 100 only once the
            // refund is verified.
            var credit = Refund(admin, school, "转入余额", "0");
            Assert.Equal("送审成功，请等候相关人员审核", Message(admin, "/refundall?do=sendto", ("id", credit)));
            Assert.Equal("退费申请审核成功", Message(admin, "/refund?do=verify", ("id", credit)));
            // The precision argument 2 compares both values rounded to two decimals.
            Assert.Equal(before + 100, Balance(admin), 2);
            var rejected = Refund(admin, school, "驳回退费", "0");
            Assert.Equal("送审成功，请等候相关人员审核", Message(admin, "/refund?do=sendto", ("id", rejected)));
            Assert.Equal("退费申请驳回成功", Message(admin, "/refundall?do=reback", ("id", rejected)));
            // A rejected refund leaves the balance unchanged.
            Assert.Equal(before + 100, Balance(admin), 2);
            // The page tells its script that the viewer is the super account.
            Assert.Contains("var isSuper = true;", site.Get(admin, "/refundall"));
            Assert.Equal(3, (int)Rows(admin, "/refundall?do=pager&key=转入余额")[0]["state"]);
            // Only the super account may use delsuper, which removes even a verified refund and
            // takes its 100 back off the balance.
            Assert.Equal("您暂无进行当前操作的权限", Message(site.SignIn(Site.Staff), "/refundall?do=delsuper", ("id", credit)));
            Assert.Equal("提交成功，记录已删除", Message(admin, "/refundall?do=delsuper", ("id", credit)));
            Assert.Equal(before, Balance(admin), 2);
            Assert.Empty(Rows(admin, "/refundall?do=pager&key=转入余额"));
        }

        [Fact]
        public void PrepaymentPaidAtTheCounterRaisesTheBalanceAndStaysUndeletable()
        {
            var admin = site.SignIn(Site.Super);
            var student = site.Seed(admin).Students[0];
            Assert.Contains("name=\"student\" value=\"" + student + "\"", site.Get(admin, "/retainer?student=" + student));
            var before = Balance(admin);
            // set saves a prepayment record and returns its id from data. topay turns a record
            // into a payment and returns the payment id.
            string set(string type, string amount) => (string)site.Json(admin, "/retainer?do=set", ("student", student), ("type", type), ("amount", amount), ("purpose", "Purpose-BJF"))["data"];
            string topay(string id) => (string)site.Json(admin, "/topay", ("from", "retainer"), ("fromid", id))["id"];
            var paid = set("1", "500");
            // Paying 500 at the counter with payway "1" raises the balance by 500.
            Assert.Equal("支付成功", Message(admin, "/pay?do=confirm&id=" + topay(paid), ("payway", "1"), ("payamount", "500")));
            Assert.Equal(before + 500, Balance(admin), 2);
            var row = Rows(admin, "/retainer?do=pager&student=" + student)[0];
            // The purpose code Purpose-BJF is listed as 保教费.
            Assert.Equal("预缴 + 500.00 ￥ 500.00 保教费", row["type"] + " " + row["amount"] + " " + row["balance"] + " " + row["purpose"]);
            // A paid record cannot be deleted.
            Assert.Equal("禁止删除已缴费的记录", Message(admin, "/retainer?do=del", ("id", paid)));
            // A ticket id that does not exist is refused even when paired with a valid retainer
            // id.
            Assert.Contains("要查看的单据无效", site.Page(admin, "/ticket?id=none&retainer=" + paid));
            Assert.Equal(before + 500, Balance(admin), 2);
            var staff = site.SignIn(Site.Staff);
            // The staff account may neither list organ2's records nor read the total.
            Assert.Equal("您没有权限执行此操作", Message(staff, "/retainer?do=pager&page=1&rows=10&school=organ2"));
            Assert.Equal("您没有权限执行此操作", Message(staff, "/retainer?do=total"));
            // A record whose payment was created but never confirmed can still be deleted, and the
            // balance stays where the paid record left it.
            var unpaid = set("2", "300");
            topay(unpaid);
            Assert.Equal("提交成功，记录已删除", Message(admin, "/retainer?do=del", ("id", unpaid)));
            Assert.Equal(before + 500, Balance(admin), 2);
            // Only the paid record is left.
            Assert.Single(Rows(admin, "/retainer?do=pager&student=" + student));
        }

        [Fact]
        public void WithdrawalLowersTheBalanceOnceVerified()
        {
            var admin = site.SignIn(Site.Super);
            var student = site.Seed(admin).Students[0];
            var before = Balance(admin);
            // A withdrawal request returns its id in data and leaves the balance unchanged until
            // it is verified.
            var id = (string)site.Json(admin, "/retainer?do=refund", ("student", student), ("amount", "120"), ("remarks", "提现"))["data"];
            Assert.Equal(before, Balance(admin), 2);
            Assert.Equal("提交成功，记录已审核", Message(admin, "/retainer?do=verify", ("id", id)));
            // Verification is refused a second time, so the 120 is taken off only once.
            Assert.Equal("此记录已审核，请勿重复操作", Message(admin, "/retainer?do=verify", ("id", id)));
            Assert.Equal(before - 120, Balance(admin), 2);
        }
    }
}
