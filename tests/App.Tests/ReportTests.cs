/*
 * Builds payments, prepayments, refunds, monthly deductions and arrears through the app's own
 * endpoints, then reads the rendered report tables and chart JSON back and checks rows, columns
 * and totals. Make seeds a fresh school for each test and dates its records a different number of
 * days back. Each test can then query a single day and see only its own data, although all tests
 * share one database through the Site fixture. Report turns a report page into rows of cell texts,
 * and Total picks the row that holds the total label. The assertions address columns by position
 * with Skip and Take.
 */
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace App.Tests
{
    /// <summary>
    /// 报表：报表入口、七张报表的行与合计、开始时间与校园权限、导出 Excel、图表数据
    /// </summary>
    [Collection("site")]
    public class ReportTests
    {
        private readonly Site site;
        public ReportTests(Site site) { this.site = site; }

        /// <summary>
        /// 经应用自己的接口在往前 back 天（各测试不同日）建一套数据：甲现金缴 1 份 100；乙预缴 500（伙食费）后以预缴余额缴 2 份 200，
        /// 并于 2010+back 年 7 月扣费 150；甲退费 1 份 100 审核后入预缴余额；甲另有 3 份欠费
        /// </summary>
        private (HttpClient admin, Site.School school, string day, string[] names) Make(int back)
        {
            var admin = site.SignIn(Site.Super);
            var s = site.Seed(admin);
            // Each caller passes a different back, which keeps both the day and the deduction year
            // (2010 + back) apart between tests. For example, back 10 puts the deduction in 2020,
            // the year the deleted-student test queries.
            var day = DateTime.Now.AddDays(-back).ToString("yyyy-MM-dd");
            var year = (2010 + back).ToString();
            var fee = s.FeeScale;
            // Accepts either a success or a result flag, because the endpoints used here answer
            // with one or the other. On failure it reports the path and the whole response.
            JObject ok(string path, params (string, string)[] form) { var r = site.Json(admin, path, form); Assert.True((bool?)(r["success"] ?? r["result"]) == true, path + " " + r.ToString()); return r; }
            // Creates a fee order from data in the item#count#period form, opens its payment with
            // from=feeorder, and returns the payment id taken from that reply.
            string order(int student, int count, string period)
            {
                return (string)ok("/topay?from=feeorder&fromid=" + site.Order(admin, s, s.Students[student], fee + "#" + count + "#" + period))["id"];
            }
            // Student 0 pays one unit at price 100 in cash (payway 1) on the chosen day.
            ok("/pay?do=confirm&id=" + order(0, 1, day + " - " + day), ("payway", "1"), ("payamount", "100"), ("paytime", day));
            // Student 1 first gets a 500 prepayment, which is then paid in cash. The next order
            // uses payway 6 without an amount, so two units (200) are drawn from that prepaid
            // balance, leaving 300.
            var retainer = (string)ok("/retainer?do=set", ("student", s.Students[1]), ("type", "1"), ("amount", "500"), ("purpose", "Purpose-HSF"))["data"];
            ok("/pay?do=confirm&id=" + (string)ok("/topay?from=retainer&fromid=" + retainer)["id"], ("payway", "1"), ("payamount", "500"), ("paytime", day));
            ok("/pay?do=confirm&id=" + order(1, 2, year + "-06-01 - " + year + "-07-31"), ("payway", "6"), ("paytime", day));
            // A one-unit refund of 100 for student 0 is filed, sent and verified. Until
            // verification it would not appear in the reports as -100 under the prepaid-balance
            // way.
            ok("/refund?do=set", ("organ", "organ1"), ("student", s.Students[0]), ("feescale", fee), ("price", "100"), ("count", "1"), ("amount", "100"), ("payway", "0"), ("create", day), ("reasons", "转园"));
            var refund = (string)site.Json(admin, "/refund?do=pager&page=1&rows=10&student=" + s.Students[0])["rows"][0]["id"];
            ok("/refund?do=sendto&id=" + refund);
            ok("/refund?do=verify&id=" + refund);
            // The paid order of student 1 is looked up so that a 150 deduction for July of the
            // deduction year can be appended against its first detail line. This leaves 50 of the
            // 200.
            var paid = (string)site.Json(admin, "/feeorder?do=pager&page=1&rows=10&ispay=1&student=" + s.Students[1])["rows"][0]["id"];
            var detail = (string)JArray.Parse(admin.GetStringAsync("/monthly?do=details&id=" + paid).Result)[0]["id"];
            ok("/monthly?do=append&id=" + paid, ("yearmonth", year + "-07"), ("detail", detail), ("scalecount", "1"), ("scaleamount", "150"));
            // A three-unit order for student 0 stays unpaid, giving 300 of arrears. Its id is not
            // needed.
            order(0, 3, day + " - " + day);
            // Report rows carry student names, not ids, so the names are fetched once here for
            // matching.
            var names = s.Students.Select(id => (string)site.Json(admin, "/student?do=get&id=" + id)["name"]).ToArray();
            return (admin, s, day, names);
        }

        /// <summary>报表的行（每行为各格文字）</summary>
        private List<string[]> Report(HttpClient browser, string report, string start, string end)
        {
            // Parses the page with regular expressions. For each tr, the td contents have inner
            // tags stripped, entities decoded, non-breaking spaces removed and whitespace trimmed.
            // Without RegexOptions.Singleline, a row or cell whose markup spans several lines is
            // not matched.
            var html = site.Get(browser, "/chart/" + report + "?organ=organ1&start=" + start + "&end=" + end);
            return Regex.Matches(html, "<tr[^>]*>(.*?)</tr>").Select(tr => Regex.Matches(tr.Groups[1].Value, "<td[^>]*>(.*?)</td>")
                .Select(td => WebUtility.HtmlDecode(Regex.Replace(td.Groups[1].Value, "<[^>]+>", "")).Replace("\u00a0", "").Trim()).ToArray()).ToList();
        }
        /// <summary>
        /// Single throws when no row, or more than one row, contains the total label, so it also
        /// checks that there is exactly one total row.
        /// </summary>
        private static string[] Total(List<string[]> rows) => rows.Single(r => r.Contains("合计"));

        [Fact]
        public void LauncherOffersPresetPeriodsAndEveryReport()
        {
            var page = site.Page(site.SignIn(Site.Super, "/feechart"), "/feechart");
            var now = DateTime.Now;
            // The month preset runs from the first day of this month to the day before the first
            // of next month, for example the 1st to the 30th in a 30-day month.
            Assert.Contains("f.start.value='" + now.ToString("yyyy-MM-01") + "';f.end.value='" + new DateTime(now.Year, now.Month, 1).AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd") + "'\">本月", page);
            Assert.Contains("f.start.value='" + now.AddYears(-1).ToString("yyyy-01-01") + "';f.end.value='" + now.AddYears(-1).ToString("yyyy-12-31") + "'\">去年", page);
            // The launcher form must offer a formaction for every report code that the tests below
            // render, plus the index dashboard.
            foreach (var report in new[] { "skhzb", "skmxb", "stkmx", "qfmxb", "tfmxb", "yskdk", "yjfbb", "index" })
                Assert.Contains("formaction=\"/chart/" + report + "\"", page);
        }

        [Fact]
        public void SummaryPutsEachPaywayInItsColumnAndCountsQuantities()
        {
            var (admin, s, day, names) = Make(2);
            // 甲另缴一张两项的缴费单（保育费 100×2 + 伙食费 50×1）现金 250，伙食费 50 经银行转账退回
            var meal = site.FeeScale(admin, s.Term + "伙食费", "50");
            // Two items joined by ##: two units of the base fee (200) and one unit of the new 50
            // item. The order is paid 250 in cash, and the 50 item is then refunded by bank
            // transfer (payway 1 in the refund form).
            var order = site.Order(admin, s, s.Students[0], s.FeeScale + "#2#" + day + " - " + day + "##" + meal + "#1#" + day + " - " + day);
            Site.Ok(site.Json(admin, "/pay?do=confirm&id=" + (string)site.Json(admin, "/topay?from=feeorder&fromid=" + order)["id"], ("payway", "1"), ("payamount", "250"), ("paytime", day)));
            Site.Ok(site.Json(admin, "/refund?do=set", ("organ", "organ1"), ("student", s.Students[0]), ("feescale", meal), ("price", "50"), ("count", "1"), ("amount", "50"), ("payway", "1"), ("create", day), ("reasons", "停餐")));
            var refund = (string)site.Json(admin, "/refund?do=pager&page=1&rows=10&key=停餐&student=" + s.Students[0])["rows"][0]["id"];
            Site.Ok(site.Json(admin, "/refund?do=sendto&id=" + refund));
            Site.Ok(site.Json(admin, "/refund?do=verify&id=" + refund));

            var rows = Report(admin, "skhzb", day, day);
            // In the header row at index 2, columns 6 to 11 hold the five payway columns followed
            // by the total.
            Assert.Equal(new[] { "现金", "刷卡", "在线支付", "现金余额", "银行转账", "总金额" }, rows[2].Skip(6).Take(6));
            // Item rows are those whose first cell parses as an integer. Columns 5 to 11 are the
            // quantity, the five payways and the total.
            var items = rows.Where(r => int.TryParse(r[0], out _)).Select(r => string.Join(",", r.Skip(5).Take(7))).ToList();
            // First row: quantity 5 = 1 + 2 + 2, cash 300 = 100 + 200, balance 200, total 500.
            // Next come the single 50 item in cash, the -100 refund under the balance way, and the
            // -50 bank-transfer refund. The 500 prepayment itself has no row.
            Assert.Equal(new[] { "5,300.00,,,200.00,,500.00", "1,50.00,,,,,50.00", "-1,,,,-100.00,,-100.00", "-1,,,,,-50.00,-50.00" }, items);
            // Totals: quantity 4 = 5 + 1 - 1 - 1, cash 350, balance 200 - 100 = 100, bank -50,
            // total 500 + 50 - 100 - 50 = 400.
            Assert.Equal(new[] { "4", "350.00", "", "", "100.00", "-50.00", "400.00" }, Total(rows).Skip(5).Take(7));
            // The bank-transfer refund also appears in the receipt-and-refund details, with
            // quantity, amount and way in columns 9 to 11.
            Assert.Equal(new[] { "-1", "-50.00", "银行转账" }, Report(admin, "stkmx", day, day).Single(r => r.Contains(names[0]) && r.Contains("-50.00")).Skip(9).Take(3));
        }

        [Fact]
        public void ReceiptDetailsListEachPaymentWithItsWay()
        {
            var (admin, s, day, names) = Make(3);
            var rows = Report(admin, "skmxb", day, day);
            // Single also shows that student 1 has only one row, so the 500 prepayment is not
            // listed as a receipt. Only the 200 drawn from the balance is listed.
            Assert.Equal(new[] { "1", "", "100.00", "现金" }, rows.Single(r => r.Contains(names[0])).Skip(7).Take(4));
            Assert.Equal(new[] { "2", "", "200.00", "现金余额" }, rows.Single(r => r.Contains(names[1])).Skip(7).Take(4));
            Assert.Equal(new[] { "3", "", "300.00" }, Total(rows).Skip(7).Take(3));
        }

        [Fact]
        public void ReceiptAndRefundDetailsNetTheRefund()
        {
            var (admin, s, day, names) = Make(4);
            var rows = Report(admin, "stkmx", day, day);
            // The refund row is the one of student 0 with quantity -1 in column 9.
            Assert.Equal(new[] { "-1", "-100.00", "现金余额" }, rows.Single(r => r.Contains(names[0]) && r[9] == "-1").Skip(9).Take(3));
            // Net total: quantity 1 + 2 - 1 = 2 and amount 100 + 200 - 100 = 200.
            Assert.Equal(new[] { "2", "200.00" }, Total(rows).Skip(9).Take(2));
        }

        [Fact]
        public void ArrearsListUnpaidItemsAndTotalThem()
        {
            var (admin, s, day, names) = Make(5);
            var rows = Report(admin, "qfmxb", day, day);
            // Unit price 100, quantity 3 and amount 300. The date column shows the current date,
            // not the shifted day.
            Assert.Equal(new[] { "100.00", "3", "", "300.00", DateTime.Now.ToString("yyyy-MM-dd") }, rows.Single(r => r.Contains(names[0])).Skip(6).Take(5));
            // Student 1 paid everything, so it has no arrears row.
            Assert.DoesNotContain(rows, r => r.Contains(names[1]));
            var items = rows.Where(r => r.Length == 12 && int.TryParse(r[0], out _)).ToList();
            // The total's column 9 must equal the sum of the item rows' column 9, formatted with
            // two decimals.
            Assert.Equal(items.Sum(r => double.Parse(r[9])).ToString("F2"), Total(rows)[9]);
        }

        [Fact]
        public void RefundDetailsShowVerifiedRefunds()
        {
            var (admin, s, day, names) = Make(6);
            var rows = Report(admin, "tfmxb", day, day);
            // From column 3 on: the name twice, quantity 1.00, amount 100.00, the filing day and
            // the reason.
            Assert.Equal(new[] { names[0], names[0], "1.00", "100.00", day, "转园" }, rows.Single(r => r.Contains(names[0])).Skip(3));
            Assert.Equal(new[] { "1", "100.00" }, Total(rows).Skip(5).Take(2));
        }

        [Fact]
        public void PrepaidDeductionsRunTheirBalanceByMonth()
        {
            var (admin, s, day, names) = Make(7);
            var paid = (string)site.Json(admin, "/feeorder?do=pager&page=1&rows=10&ispay=1&student=" + s.Students[1])["rows"][0]["id"];
            var detail = (string)JArray.Parse(admin.GetStringAsync("/monthly?do=details&id=" + paid).Result)[0]["id"];
            // Adds a 30 deduction for June of 2017. With back 7, Make already deducted 150 in July
            // of that year.
            Assert.True((bool)site.Json(admin, "/monthly?do=append&id=" + paid, ("yearmonth", "2017-06"), ("detail", detail), ("scalecount", "1"), ("scaleamount", "30"))["result"]);
            var rows = Report(admin, "yskdk", "2017-06-01", "2017-07-31").Where(r => r.Contains(names[1])).Select(r => string.Join(",", r.Skip(6).Take(3)));
            // The running balance of the 200 drawn from the prepayment: 200 - 30 = 170 after June,
            // then 170 - 150 = 20 after July.
            Assert.Equal(new[] { "2017年06月,30.00,170.00", "2017年07月,150.00,20.00" }, rows);
            // Deducted total 30 + 150 = 180, with 20 left.
            Assert.Equal(new[] { "180.00", "20.00" }, Total(Report(admin, "yskdk", "2017-06-01", "2017-07-31")).Skip(7).Take(2));
        }

        [Fact]
        public void PrepaymentsShowPaymentsAndDeductions()
        {
            var (admin, s, day, names) = Make(8);
            // The 500 prepayment row, then the -200 drawn by payway 6, with the running balance
            // 500 then 300 in the third column.
            var rows = Report(admin, "yjfbb", day, day).Where(r => r.Contains(names[1])).Select(r => string.Join(",", r.Skip(4).Take(3)));
            Assert.Equal(new[] { "500.00,,500.00", ",-200.00,300.00" }, rows);
            Assert.Equal(new[] { "500.00", "-200.00", "300.00" }, Total(Report(admin, "yjfbb", day, day)).Skip(4).Take(3));
        }

        [Fact]
        public void ReportsStillRenderRowsWhoseStudentRecordIsGone()
        {
            // With back 10 the deduction falls in July 2020, which the last assertion queries.
            var (admin, s, day, _) = Make(10);
            // The students are removed straight from the database, so the reports below must
            // render rows whose student lookup finds nothing.
            site.DeleteStudents(s.Students);
            foreach (var report in new[] { "skmxb", "stkmx", "tfmxb", "yjfbb" })
                Assert.NotEmpty(Total(Report(admin, report, day, day)));
            // The 150 deduction and the remaining 50 still total correctly without the student
            // records.
            Assert.Equal(new[] { "150.00", "50.00" }, Total(Report(admin, "yskdk", "2020-07-01", "2020-07-31")).Skip(7).Take(2));
        }

        [Fact]
        public void ReportNeedsStartAndEndAndTheOrgansReportAuthority()
        {
            var admin = site.SignIn(Site.Super);
            Assert.Contains("报表开始时间未选择", site.Get(admin, "/chart/skhzb?organ=organ1&end=2026-01-31"));
            Assert.Contains("报表结束时间未选择", site.Get(admin, "/chart/skmxb?organ=organ1&start=2026-01-01"));
            var staff = site.SignIn(Site.Staff);
            // Staff holds report authority for organ1 but not for organ2. Both the report page and
            // the chart data endpoint refuse organ2.
            Assert.Contains("您没有权限执行此操作", site.Get(staff, "/chart/tfmxb?organ=organ2&start=2026-01-01&end=2026-01-31"));
            Assert.Contains("您没有权限执行此操作", site.Get(staff, "/chart/data/zlqs?field=2&organ=organ2&start=2026-01-01&end=2026-01-31"));
            Assert.Contains("退费明细表", site.Get(staff, "/chart/tfmxb?organ=organ1&start=2026-01-01&end=2026-01-31"));
        }

        [Fact]
        public void ExportSendsThePostedTableAsXls()
        {
            var admin = site.SignIn(Site.Super);
            var table = "<table><tr><td>导出测试</td></tr></table>";
            // Posting a table stores it and answers with its length. A later GET with a name
            // returns it as an xls download.
            Assert.Equal(table.Length, (int)site.Json(admin, "/chart/export2xls", ("table", table))["data"]);
            var file = admin.GetAsync("/chart/export2xls?name=" + Uri.EscapeDataString("收款汇总表")).Result;
            Assert.Equal("application/ms-excel", file.Content.Headers.ContentType.MediaType);
            // The disposition header may sit on the content or on the response, so both places are
            // tried. The file name appears URL-escaped.
            Assert.Contains(Uri.EscapeDataString("收款汇总表") + ".xls", file.Content.Headers.ContentDisposition?.ToString() ?? file.Headers.GetValues("Content-Disposition").First());
            Assert.Contains(table, file.Content.ReadAsStringAsync().Result);
            // 另一账号取不到这张表；无报表权限的账号不能导出
            Assert.DoesNotContain(table, site.Get(site.SignIn(Site.Staff), "/chart/export2xls?name=x"));
            Assert.Contains("您没有权限执行此操作", site.Get(site.SignIn(Site.Viewer), "/chart/export2xls?name=x"));
        }

        [Fact]
        public void DashboardSeriesComputeFromTheData()
        {
            var (admin, s, day, _) = Make(9);
            Assert.Contains("/chart/bar/feePayTypeChart", site.Get(admin, "/chart/index?organ=organ1&start=" + day + "&end=" + day));
            // Each series item's values are joined with commas, and the items are sorted and
            // joined with semicolons, so the order of the API's output does not matter.
            string series(string path) => string.Join(";", site.Json(admin, path + "organ=organ1&start=" + day + "&end=" + day)["data"]["data"].Select(v => string.Join(",", v["values"])).Order());
            // Cash 600 is the 100 paid by student 0 plus the 500 prepayment, and the balance way
            // is the 200 drawn by payway 6.
            Assert.Equal("现金,600;现金余额,200", series("/chart/bar/feePayTypeChart?"));
            Assert.Equal("伙食费,500", series("/chart/bar/feePurposeChart?"));
            // 800 equals the sum of the payway series above, on the single queried day.
            Assert.Equal(day + ",800,100", series("/chart/data/zlqs?field=2&"));
            Assert.Equal("未知的报表代码", (string)site.Json(admin, "/chart/pie/nothing?organ=organ1&start=" + day + "&end=" + day)["message"]);
        }
    }
}
