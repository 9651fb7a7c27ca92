/*
 * Exercises the fee-order flow end to end over HTTP against the shared site fixture. It signs in
 * as the super admin once in the constructor, posts form data, and asserts on the parsed JSON
 * replies. The helpers chain as the tests need them: Discount creates and auto-approves a
 * per-student discount, ToPay opens a payment record for an order or a prepayment, and PayCash
 * confirms that record as cash. Each test seeds its own school data and builds orders from strings
 * of the form feescale#count#period, with lines joined by ##. It then checks amounts, receipts and
 * side effects such as the discount use count.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace App.Tests
{
    /// <summary>
    /// 缴费：生成与编辑缴费单、推送、柜台与微信扫码收款、收据与作废、按月扣费
    /// </summary>
    [Collection("site")]
    public class FeeOrderTests
    {
        /// <summary>
        /// Shared fixture from the "site" collection, so every test here sees the same running site
        /// and database and must filter by the ids it seeded.
        /// </summary>
        private readonly Site site;
        /// <summary>
        /// Super-admin client signed in once per test class instance and used by the one-browser
        /// Post overload.
        /// </summary>
        private readonly HttpClient admin;
        public FeeOrderTests(Site site) { this.site = site; admin = site.SignIn(Site.Super); }

        private JToken Post(string path, params (string, string)[] form) => Post(admin, path, form);
        /// <summary>
        /// Sends the tuples as a url-encoded form, blocks on .Result for both the response and its
        /// body, and parses the body as JSON whatever the status code, so a non-JSON reply fails
        /// here with a parse error.
        /// </summary>
        private JToken Post(HttpClient browser, string path, params (string, string)[] form) =>
            JToken.Parse(browser.PostAsync(path, new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)))).Result.Content.ReadAsStringAsync().Result);
        /// <summary>申请并（免审）通过学员某收费项目的折扣</summary>
        private string Discount(string student, string feescale, string quotiety)
        {
            // Mode "0" with a quotiety of 0.8 means 80% of the price is charged: two units at 100
            // give 160, as the first two tests expect.
            Assert.True((bool)Post("/discount?do=set", ("student", student), ("feescale", feescale), ("mode", "0"), ("quotiety", quotiety), ("reasons", "测试"))["success"]);
            // The new request is taken as rows[0] of the student's discount list, so the helper
            // relies on it being listed first.
            var id = (string)Post("/discount?do=pager&page=1&rows=10&student=" + student)["rows"][0]["id"];
            // Submitting for review is what approves the discount; without this call the discount
            // would not count toward any order.
            Assert.Equal("送审成功，申请已自动审核", (string)Post("/discount?do=sendto&id=" + id)["message"]);
            return id;
        }
        /// <summary>
        /// Reads the remaining use count of the student's first listed discount; the WeChat test
        /// uses it to detect whether a payment consumed a use.
        /// </summary>
        private int Times(string student) => (int)Post("/discount?do=pager&page=1&rows=10&student=" + student)["rows"][0]["times"];
        private string ToPay(string from, string id) => (string)Post("/topay?from=" + from + "&fromid=" + id)["id"];
        /// <summary>
        /// Opens a payment record for the order and confirms it with payway "1", which the counter
        /// test's receipt shows as cash; the amount must match what the order needs.
        /// </summary>
        private string PayCash(string order, string amount)
        {
            var pay = ToPay("feeorder", order);
            Assert.Equal("支付成功", (string)Post("/pay?do=confirm&id=" + pay, ("payway", "1"), ("payamount", amount))["message"]);
            return pay;
        }

        [Fact]
        public void OrdersForAClassTakeTheApprovedDiscountAndArePushedToParents()
        {
            var s = site.Seed(admin, "13800000001");
            Discount(s.Students[0], s.FeeScale, "0.8");
            Assert.Contains("name=\"students\"", site.Page(admin, "/newfeeorder?classes=" + s.Classes));
            // The count field "两" is not numeric, so creation is refused with a format message
            // before any order is written.
            Assert.Equal("您填写的缴费数量格式错误，请返回修改", (string)Post("/newfeeorder?do=create", ("organ", "organ1"), ("classes", s.Classes), ("students", s.Students[0]), ("data", s.FeeScale + "#两#"))["message"]);
            // One order is made per student listed, each for 2 units over the given period.
            Assert.True((bool)Post("/newfeeorder?do=create", ("organ", "organ1"), ("classes", s.Classes), ("students", string.Join(",", s.Students)), ("data", s.FeeScale + "#2#2031-09-01 - 2031-12-31"))["success"]);

            Assert.Contains("/feeorder?do=pager", site.Page(admin, "/feeorder?organ=organ1"));
            var rows = Post("/feeorder?do=pager&page=1&rows=10&classes=" + s.Classes)["rows"];
            // The discounted student needs 2 × 100 × 0.8 = 160.00 and the other needs the full
            // 200.00; the values are sorted because the pager order is not relied on.
            Assert.Equal(new[] { "160.00", "200.00" }, rows.Select(r => (string)r["need"]).OrderBy(n => n));
            var order = (string)rows.First(r => (string)r["student"] == s.Students[0])["id"];
            Assert.Equal("缴费单推送成功", (string)Post("/feeorder?do=wxpush&id=" + order)["message"]);
            // After a successful push the order's pushstate reads 1.
            Assert.Equal(1, (int)Post("/feeorder?do=pager&page=1&rows=10&student=" + s.Students[0])["rows"][0]["pushstate"]);

            Assert.Contains("/charge?do=pager", site.Page(admin, "/charge"));
            // Both orders created for the class show up on the charge page.
            Assert.Equal(2, (int)Post("/charge?do=pager&page=1&rows=10&classes=" + s.Classes)["total"]);
        }

        [Fact]
        public void EditingALineRecomputesItsDiscountSoTheReceiptStillAddsUp()
        {
            var s = site.Seed(admin);
            var discount = Discount(s.Students[0], s.FeeScale, "0.8");
            var order = site.Order(admin, s, s.Students[0], s.FeeScale + "#2#");
            Assert.Contains("value=\"2030-09-01\"", site.Page(admin, "/viewer?id=" + order));
            // first=true is passed only on the first listing after opening the order; later
            // listings omit it.
            var line = Post("/viewer?do=list&first=true&id=" + order)[0];
            // Two units at 100 with the 0.8 discount give a 40.00 reduction and 160.00 to pay.
            Assert.Equal(("40.00", "160.00"), ((string)line["discount"], (string)line["amount"]));
            var rowid = (string)line["rowid"];
            // Changing the count recomputes the discount from the current quotiety: 3 × 100 × 0.2
            // = 60.00.
            Assert.True((bool)Post("/viewer?do=count&id=" + order, ("rowid", rowid), ("count", "3"))["success"]);
            Assert.Equal("60.00", (string)Post("/viewer?do=list&id=" + order)[0]["discount"]);
            // A fee item can appear only once per order; to change quantity, the existing line's
            // count is edited instead.
            Assert.Equal("收费项目已存在，请直接编辑数量", (string)Post("/viewer?do=append&id=" + order, ("feescale", s.FeeScale))["message"]);
            // An order cannot be left without lines, so removing the only line is refused.
            Assert.Equal("最后一项收费标准禁止移除，请直接删除缴费单", (string)Post("/viewer?do=remove&id=" + order, ("rowid", rowid))["message"]);
            Assert.True((bool)Post("/viewer?do=picker&id=" + order, ("rowid", rowid), ("begintime", "2031-09-01"), ("endtime", "2031-12-31"))["success"]);

            // 优惠撤销后改数量：明细的旧优惠一并清除，缴费单与明细合计一致，收据才能生成
            Assert.True((bool)Post("/discount?do=delete&id=" + discount)["success"]);
            // The count edit happens after the discount is deleted, so the recomputation finds no
            // discount and must clear the line's old reduction and remark.
            Assert.True((bool)Post("/viewer?do=count&id=" + order, ("rowid", rowid), ("count", "2"))["success"]);
            line = Post("/viewer?do=list&id=" + order)[0];
            Assert.Equal(("0.00", "200.00", ""), ((string)line["discount"], (string)line["amount"], (string)line["remark"]));
            // The receipt total matches the 200 cash paid only because the order and line totals
            // now agree.
            Assert.Contains("￥<span id=\"total\">200.00</span>", site.Page(admin, "/ticket?id=" + PayCash(order, "200")));

            // 已缴费的缴费单不再按新的优惠重算
            Discount(s.Students[0], s.FeeScale, "0.5");
            // Reopening with first=true is the step that would reapply a discount to an unpaid
            // order; here it must leave the paid order alone.
            Post("/viewer?do=list&first=true&id=" + order);
            // ispay=1 selects the paid order, whose need stays at the 200.00 already paid rather
            // than 100 under the new 0.5 discount.
            Assert.Equal("200.00", (string)Post("/feeorder?do=pager&page=1&rows=10&ispay=1&student=" + s.Students[0])["rows"][0]["need"]);
        }

        [Fact]
        public void CounterTakesCashOrThePrepaidBalanceAndPrintsTheReceipt()
        {
            var s = site.Seed(admin);
            var snack = site.FeeScale(admin, s.Term + "点心费", "12.55");
            // Two lines joined by ##: 1.5 units of the seeded item at 100 and 2 snack units at
            // 12.55, so 150 + 25.10 = 175.10 is due.
            var cash = ToPay("feeorder", site.Order(admin, s, s.Students[0], s.FeeScale + "#1.5#2030-09-01 - 2030-09-30##" + snack + "#2#2030-09-01 - 2030-09-30"));
            // 王老师只有收款的子权限 School_Pay_Confirm 与缴费项目的 School_FeeScale_Editor，也可打开收款页与缴费项目页
            var staff = site.SignIn(Site.Staff);
            // Uses Get rather than Page for the fee item list opened by the staff login.
            Assert.Contains("/feescale?do=pager", site.Get(staff, "/feescale"));
            Assert.Contains("应收 175.10 元", site.Page(staff, "/pay?id=" + cash));
            Assert.Equal("支付成功", (string)Post(staff, "/pay?do=confirm&id=" + cash, ("payway", "1"), ("payamount", "175.10"))["message"]);
            var ticket = site.Page(admin, "/ticket?id=" + cash);
            Assert.Contains("￥<span id=\"total\">175.10</span>", ticket);
            // The amount in Chinese capital numerals must end at the 角 digit, because 175.10 has
            // no 分 part.
            Assert.Contains("壹佰柒拾伍元壹角<", ticket);
            Assert.Contains("现金", ticket);

            var order = site.Order(admin, s, s.Students[1], snack + "#1#");
            var pay = ToPay("feeorder", order);
            Assert.Contains("余额 0.00 元", site.Page(admin, "/pay?id=" + pay));
            // Payway "6" draws on the prepaid balance, which is 0.00 here, so it is refused before
            // any top-up.
            Assert.Equal("预缴余额不足，请先充值或使用其它支付方式", (string)Post("/pay?do=confirm&id=" + pay, ("payway", "6"))["message"]);
            // A prepayment of 120 is created for the second student; its id comes back in data and
            // is paid through its own payment record.
            var topup = (string)Post("/retainer?do=set", ("student", s.Students[1]), ("amount", "120"), ("type", "1"), ("purpose", "学费"))["data"];
            Assert.Equal("支付成功", (string)Post("/pay?do=confirm&id=" + ToPay("retainer", topup), ("payway", "1"), ("payamount", "120"))["message"]);
            // With 120 in balance, the 12.55 order is paid from the prepayment without a
            // payamount.
            Assert.Equal("支付成功", (string)Post("/pay?do=confirm&id=" + pay, ("payway", "6"))["message"]);
            ticket = site.Page(admin, "/ticket?id=" + pay);
            Assert.Contains("预缴抵扣", ticket);
            Assert.Contains("壹拾贰元伍角伍分<", ticket);
            Assert.Equal("12.55", (string)Post("/feeorder?do=pager&page=1&rows=10&ispay=1&student=" + s.Students[1])["rows"][0]["paid"]);
            // A new order for the same student shows the balance left after the deduction: 120 −
            // 12.55 = 107.45.
            Assert.Contains("余额 107.45 元", site.Page(admin, "/pay?id=" + ToPay("feeorder", site.Order(admin, s, s.Students[1], s.FeeScale + "#1#"))));
        }

        [Fact]
        public void OnlyTheSuperAdminVoidsAReceipt()
        {
            var s = site.Seed(admin);
            var order = site.Order(admin, s, s.Students[0], s.FeeScale + "#1#");
            var pay = PayCash(order, "100");
            // The staff login gets an identity error, and the receipt stays valid for the admin
            // call on the next line.
            Assert.Equal("身份验证失败，请使用管理员账号删除", (string)Post(site.SignIn(Site.Staff), "/ticket?do=delete&id=" + pay)["message"]);
            Assert.True((bool)Post("/ticket?do=delete&id=" + pay)["success"]);
            Assert.Contains("要查看的单据无效", site.Page(admin, "/ticket?id=" + pay));
            // Once voided, the order no longer appears in the ispay=-1 listing for the student.
            Assert.Equal(0, (int)Post("/feeorder?do=pager&page=1&rows=10&ispay=-1&student=" + s.Students[0])["total"]);
            // The voided order can no longer be sent to payment.
            Assert.Equal("要支付的订单无效", (string)Post("/topay?from=feeorder&fromid=" + order)["message"]);
        }

        [Fact]
        public void OrderPagesStillOpenWhenTheStudentRecordIsGone()
        {
            var s = site.Seed(admin);
            var paid = site.Order(admin, s, s.Students[0], s.FeeScale + "#1#");
            var pay = PayCash(paid, "100");
            var unpaid = site.Order(admin, s, s.Students[0], s.FeeScale + "#2#");
            // Removes the student record while the paid and unpaid orders still reference it.
            site.DeleteStudents(s.Students[0]);
            // The receipt page fails with its own message but still renders, unlike the monthly
            // and viewer pages, which open normally.
            Assert.Contains("单据生成失败，请稍后再试", site.Page(admin, "/ticket?id=" + pay));
            Assert.Contains("#scaleamount", site.Page(admin, "/monthly?id=" + paid));
            Assert.Contains("value=\"2030-09-01\"", site.Page(admin, "/viewer?id=" + unpaid));
        }

        [Fact]
        public void WeChatQrPaymentSettlesTheOrderOnce()
        {
            var s = site.Seed(admin);
            Discount(s.Students[0], s.FeeScale, "0.8");
            var order = site.Order(admin, s, s.Students[0], s.FeeScale + "#1#");
            var pay = ToPay("feeorder", order);
            var url = (string)Post("/pay?do=wx_qrpay&id=" + pay)["data"]["code_url"];
            // Checking before any notification reports the order as not yet paid.
            Assert.Equal("订单暂未支付，请稍后再查询", (string)Post("/pay?do=check&id=" + pay)["message"]);

            // A separate client with no admin sign-in plays the payer.
            using var payer = new HttpClient();
            // The payer page shows the discounted amount: 100 × 0.8 = 80.00.
            Assert.Contains("80.00 元", payer.GetStringAsync(url).Result);
            // Posts the payid to the ICenter /wxpay endpoint, which in turn notifies the site.
            var paid = payer.PostAsync(site.ICenter + "/wxpay", new FormUrlEncodedContent(new Dictionary<string, string> { ["payid"] = url.Split("payid=")[1] })).Result;
            Assert.Contains("通知结果：SUCCESS", paid.Content.ReadAsStringAsync().Result);
            // Once paid, the check answers with a Location header to the receipt instead of a JSON
            // message.
            Assert.Equal("/ticket?id=" + pay, admin.PostAsync("/pay?do=check&id=" + pay, null).Result.Headers.Location.ToString());
            var ticket = site.Page(admin, "/ticket?id=" + pay);
            Assert.Contains("微信支付", ticket);
            Assert.Contains("捌拾元整", ticket);
            Assert.Equal(998, Times(s.Students[0]));

            // 重复的支付通知与再次打开缴费单不再扣减优惠次数
            Assert.Contains("SUCCESS", payer.PostAsync(site.App + "/wx_notice/" + pay, null).Result.Content.ReadAsStringAsync().Result);
            // Opening a paid order's viewer answers with a Location header to its receipt, so no
            // discount is recomputed or reapplied.
            Assert.Equal("/ticket?id=" + pay, admin.GetAsync("/viewer?id=" + order).Result.Headers.Location.ToString());
            Assert.Equal(998, Times(s.Students[0]));
            // The receipt HTML must be identical to the one taken before the replay.
            Assert.Equal(ticket, site.Page(admin, "/ticket?id=" + pay));
        }

        [Fact]
        public void MonthlyDeductionStaysInsideTheLinePeriodAndCount()
        {
            var s = site.Seed(admin);
            // Three units over September to November 2031 give 300 due, which is the cash paid
            // below.
            var order = site.Order(admin, s, s.Students[0], s.FeeScale + "#3#2031-09-01 - 2031-11-30");
            // Monthly deduction is refused while the order is unpaid; note these endpoints reply
            // with msg and result rather than message and success.
            Assert.Equal("操作无效，缴费清单未支付", (string)Post("/monthly?do=list&id=" + order)["message"]);
            PayCash(order, "300");
            Assert.Contains("#scaleamount", site.Page(admin, "/monthly?id=" + order));
            var line = (string)Post("/monthly?do=details&id=" + order)[0]["id"];
            (string, string)[] month(string ym, string count) => new[] { ("yearmonth", ym), ("detail", line), ("scalecount", count), ("scaleamount", "100") };
            // December falls outside the line's period, so it is rejected with the period in the
            // message.
            Assert.Equal("当前项目缴费期间为：2031-09-01至2031-11-30，扣费月份必须在此之间", (string)Post("/monthly?do=append&id=" + order, month("2031-12", "1"))["msg"]);
            Assert.True((bool)Post("/monthly?do=append&id=" + order, month("2031-09", "1"))["result"]);
            // After 1 unit was deducted in September, only 3 − 1 = 2 remain, so a count of 3 for
            // October is refused.
            Assert.Equal("您填写的扣费数量过大，可扣上限为：2.00", (string)Post("/monthly?do=append&id=" + order, month("2031-10", "3"))["msg"]);
            var list = Post("/monthly?do=list&id=" + order);
            Assert.Equal(("300.00", "200.00"), ((string)list[0]["amount"], (string)list[1]["amount"]));
            var charge = Post("/charge?do=pager&page=1&rows=10&classes=" + s.Classes)["rows"].First(r => (string)r["_id"] == s.Students[0]);
            // After one 100 deduction out of the 300 paid, realy reads 100.00 and diaoy reads
            // 200.00.
            Assert.Equal(("100.00", "200.00"), ((string)charge["realy"], (string)charge["diaoy"]));

            var rowid = (string)list[1]["id"];
            // Locks the second record returned by the list.
            Assert.True((bool)Post("/monthly?do=lock&id=" + order, ("rowid", rowid))["result"]);
            // A locked record can no longer be removed.
            Assert.Equal("操作失败，禁止已审核的记录", (string)Post("/monthly?do=remove&id=" + order, ("rowid", rowid))["msg"]);
            Assert.True((bool)Post("/monthly?do=monthly&id=" + order)["result"]);
        }
    }
}
