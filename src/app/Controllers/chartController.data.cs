/*
 * Serves chart data as JSON: Data, bar and pie each accept a fixed set of report ids, attach
 * column headers in display order and call Series for the rows. Series filters every query by the
 * _wkey scope, the start–end period fields and, when organ is non-empty, by organ. It then either
 * builds rows directly or collects (label, amount) pairs that are grouped and summed. Unknown ids
 * short-circuit with success false and no data, so Series only receives ids it handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Wlniao;
using Wlniao.Text;
using Wlniao.i;
using Wlniao.Mvc;

namespace App.Controllers
{
    /// <summary>
    /// 报表页面
    /// </summary>
    public partial class chartController : iController
    {
        /// <summary>
        /// 获取图表数据
        /// </summary>
        public JsonResult Data(string id, int? field)
        {
            var result = new ApiResult<object>();
            result.success = true;
            var fields = new List<string>();
            // Each id is accepted only with its matching field value; a null field or any other
            // number falls to the unknown-report branch.
            if (id == "zlqs" && field == 2)
            {
                //趋势分析
                fields.Add("周期");
                fields.Add("收费");
                fields.Add("退费");
            }
            else if (id == "fllb" && field == 1)
            {
                //收款分类
                fields.Add("分类");
                fields.Add("金额");
            }
            else if (id == "zflb" && field == 1)
            {
                //支付类别
                fields.Add("分类");
                fields.Add("金额");
            }
            else if (id == "bflb" && field == 0)
            {
                //班级分类-缴费班级比
                fields.Add("班级");
                fields.Add("学员");
                fields.Add("实缴");
            }
            else
            {
                result.success = false;
                result.message = "未知的报表代码";
            }
            if (result.success)
            {
                // Each ChartItem's values line up with fields, so zlqs rows are [period, charges,
                // refunds].
                var data = Series(id);
                result.data = new { 
                    fields = fields,
                    data = data
                };
            }
            return Json(result);
        }

        /// <summary>
        /// 首页柱状图数据
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public JsonResult bar(string id, string session)
        {
            var result = new ApiResult<object>();
            result.success = true;
            var fields = new List<string>();
            // feePayTypeChart shares the payment-method branch of Series with Data's zflb, so both
            // return the same rows.
            if (id == "feeClassChart")
            {
                fields.Add("班级");
                fields.Add("缴费金额");
            }
            else if (id == "feePurposeChart")
            {
                fields.Add("类型");
                fields.Add("金额");
            }
            else if (id == "feePayTypeChart")
            {
                fields.Add("方式");
                fields.Add("金额");
            }
            else
            {
                result.success = false;
                result.message = "未知的报表代码";
            }
            if (result.success)
            {
                var data = Series(id);
                result.data = new
                {
                    fields = fields,
                    data = data
                };
            }
            return Json(result);
        }

        /// <summary>
        /// 首页饼图数据
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public JsonResult pie(string id, string session)
        {
            var result = new ApiResult<object>();
            result.success = true;
            var fields = new List<string>();
            if (id == "feeGradeChart")
            {
                fields.Add("年级");
                fields.Add("缴费金额");
            }
            else
            {
                result.success = false;
                result.message = "未知的报表代码";
            }
            if (result.success)
            {
                var data = Series(id);
                result.data = new
                {
                    fields = fields,
                    data = data
                };
            }
            return Json(result);
        }

        /// <summary>
        /// 按校园与报表期间统计图表数据：趋势按实收金额（支付时间）与已审退费（退费时间），班级实缴按缴费单创建时间，其余按已付单据金额
        /// </summary>
        private List<ChartItem> Series(string id)
        {
            // These are the period bounds as Unix times, and every comparison below includes both
            // ends.
            long t0 = DateTools.GetUnix(start), t1 = DateTools.GetUnix(end);
            var pays = db.Pay.Where(a => a.wkey == _wkey && a.paytime >= t0 && a.paytime <= t1 && (organ == "" || a.organ == organ));
            var orders = db.FeeOrder.Where(a => a.wkey == _wkey && (organ == "" || a.organ == organ));
            // Orders carry no date filter of their own; joining on payid keeps only orders whose
            // payment falls within the period, each paired with that payment's amount.
            var paid = orders.Join(pays, o => o.payid, p => p.id, (o, p) => new { o.id, o.classes, o.term, p.amount }).ToList();
            var classes = db.Classes.Where(a => a.wkey == _wkey).ToDictionary(a => a.id, a => a.name);
            // A null class id is looked up as an empty key, and any id not in the dictionary is
            // labelled 其他.
            string className(string c) => classes.ContainsKey(c ?? "") ? classes[c] : "其他";
            // Indexed by payway: values 1 to 6 pick their own name, and anything else (0,
            // negative, 7 or more) maps to index 0.
            string[] payways = { "其他", "现金", "刷卡", "微信", "支付宝", "银行转账", "现金余额" };
            IEnumerable<(string, double)> pairs = null;
            if (id == "zlqs")
            {
                // Buckets by month when the period spans more than 31 days, otherwise by day; a
                // 59-day range groups by month and a 14-day range by day.
                var fmt = (end - start).TotalDays > 31 ? "yyyy-MM" : "yyyy-MM-dd";
                // Charges sum payamount rather than amount, and the grouping by formatted time
                // runs in memory after ToList.
                var fees = pays.Select(a => new { a.paytime, a.payamount }).ToList().GroupBy(a => DateTools.FormatUnix(a.paytime, fmt)).ToDictionary(g => g.Key, g => g.Sum(a => a.payamount));
                // Only refunds in state 3 count, dated by their create time under the same period
                // and organ filters.
                var refunds = db.Refund.Where(a => a.wkey == _wkey && a.state == 3 && a.create >= t0 && a.create <= t1 && (organ == "" || a.organ == organ)).Select(a => new { a.create, a.amount }).ToList()
                    .GroupBy(a => DateTools.FormatUnix(a.create, fmt)).ToDictionary(g => g.Key, g => g.Sum(a => a.amount));
                // Keys from both sides are merged and sorted as strings, which follows time order
                // because both formats are year-first and zero-padded. A period missing on one
                // side shows 0 there, so a refunds-only period of 12.5 gives [key, 0, 12.5].
                return fees.Keys.Union(refunds.Keys).OrderBy(k => k).Select(k => new ChartItem(new List<object> { k, Math.Round(fees.GetValueOrDefault(k), 2), Math.Round(refunds.GetValueOrDefault(k), 2) })).ToList();
            }
            else if (id == "bflb")
            {
                // Uses order creation time, not payment time. Each class row gives the distinct
                // students with an order, then the distinct students with an ispay 1 order.
                // Grouping is on the raw class id, so each unknown id gets its own 其他 row.
                return orders.Where(a => a.create >= t0 && a.create <= t1).Select(a => new { a.classes, a.student, a.ispay }).ToList().GroupBy(a => a.classes)
                    .Select(g => new ChartItem(new List<object> { className(g.Key), g.Select(a => a.student).Distinct().Count(), g.Where(a => a.ispay == 1).Select(a => a.student).Distinct().Count() })).ToList();
            }
            else if (id == "fllb")
            {
                var ids = paid.Select(a => a.id).ToArray();
                // Line amounts are net of discount and grouped by fee scale name, and only details
                // of orders paid within the period are read.
                pairs = db.FeeOrderDetail.Where(a => a.wkey == _wkey && ids.Contains(a.feeorder)).Select(a => new { a.feescalename, a.amount, a.discount }).ToList().Select(a => (a.feescalename, a.amount - a.discount));
            }
            else if (id == "zflb" || id == "feePayTypeChart")
            {
                pairs = pays.Select(a => new { a.payway, a.amount }).ToList().Select(a => (payways[a.payway > 0 && a.payway < 7 ? a.payway : 0], a.amount));
            }
            else if (id == "feeClassChart")
            {
                // Summed by class name, so all unknown classes merge into one 其他 bar.
                pairs = paid.Select(a => (className(a.classes), a.amount));
            }
            else if (id == "feePurposeChart")
            {
                var names = Wlniao.i.Enum.GetList(icommon, "Purpose").ToDictionary(e => e.key, e => e.label);
                // Retainer fees are read without reference to orders. Only paid (ispay 1) fees
                // with a positive amount paid within the period count, and a null or unlabelled
                // purpose becomes 其他.
                pairs = db.RetainerFee.Where(a => a.wkey == _wkey && a.ispay == 1 && a.amount > 0 && a.paytime >= t0 && a.paytime <= t1 && (organ == "" || a.organ == organ)).Select(a => new { a.purpose, a.amount }).ToList().Select(a => (names.GetValueOrDefault(a.purpose ?? "") ?? "其他", a.amount));
            }
            else if (id == "feeGradeChart")
            {
                var names = Wlniao.i.Enum.GetList(icommon, "Grade").ToDictionary(e => e.key, e => e.label);
                var grades = db.Grade.Where(a => a.wkey == _wkey).Select(a => new { a.classes, a.term, a.grade }).ToList();
                // The grade comes from the first Grade row matching both the order's class and
                // term, and a missing row or unlabelled grade yields 其他.
                pairs = paid.Select(a => (grades.Where(g => g.classes == a.classes && g.term == a.term).Select(g => names.GetValueOrDefault(g.grade)).FirstOrDefault() ?? "其他", a.amount));
            }
            // Pairs are grouped by label, summed and rounded to two decimals, so (现金, 10) and (现金,
            // 5.5) become [现金, 15.5].
            return pairs.GroupBy(a => a.Item1).Select(g => new ChartItem(new List<object> { g.Key, Math.Round(g.Sum(a => a.Item2), 2) })).ToList();
        }

        /// <summary>
        /// Holds one chart row, with values in the order its Series branch builds them, which
        /// matches the action's fields list.
        /// </summary>
        public class ChartItem
        {
            /// <summary>
            /// 数据
            /// </summary>
            public IList<dynamic> values { get; set; }

            public ChartItem(IList<dynamic> items)
            {
                values = items;
            }
        }

    }
}
