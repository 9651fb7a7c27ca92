/*
 * Records a payment against a source document whose type is either "feeorder" or "retainer". ToPay
 * finds or creates the Pay for one source, copies organ, student and amount from it, and issues a
 * payid. PayCheck queries the external order by that payid, writes the paid details onto this
 * record and calls updateFrom. updateFrom marks the source as paid and, for a fee order, uses up
 * one count of each linked discount. updateFrom can share the caller's context, so all changes go
 * through one SaveChanges.
 */
using System;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using Wlniao;
namespace Models
{
    /// <summary>
    /// 付款单数据表模型
    /// </summary>
    public class Pay
    {
        #region 属性
        /// <summary>
        /// 数据编号
        /// </summary>
        [Key]
        [Required]
        [StringLength(50)]
        public string id { get; set; }
        /// <summary>
        /// 体系KEY
        /// </summary>
        [Required]
        [StringLength(50)]
        public string wkey { get; set; }
        /// <summary>
        /// 机构编号
        /// </summary>
        [Required]
        [StringLength(50)]
        public string organ { get; set; }
        /// <summary>
        /// 学生编号
        /// </summary>
        [Required]
        [StringLength(50)]
        public string student { get; set; }
        /// <summary>
        /// 来源单据类型
        /// </summary>
        [StringLength(50)]
        public string from { get; set; }
        /// <summary>
        /// 来源单据编号
        /// </summary>
        [StringLength(50)]
        public string fromid { get; set; }
        /// <summary>
        /// 交易单号
        /// </summary>
        [StringLength(50)]
        public string payid { get; set; }
        /// <summary>
        /// 支付金额
        /// </summary>
        public double amount { get; set; }
        /// <summary>
        /// 支付方式
        /// </summary>
        public int payway { get; set; }
        /// <summary>
        /// 交易时间
        /// </summary>
        public long paytime { get; set; }
        /// <summary>
        /// 实际交易金额
        /// </summary>
        public double payamount { get; set; }
        /// <summary>
        /// 交易平台单号
        /// </summary>
        [StringLength(50)]
        public string payorder { get; set; }
        /// <summary>
        /// 款项收账账户
        /// </summary>
        [StringLength(50)]
        public string payee { get; set; }
        /// <summary>
        /// 备注信息
        /// </summary>
        [StringLength(500)]
        public string remarks { get; set; }
        /// <summary>
        /// 工单编号
        /// </summary>
        public long ticket { get; set; }
        /// <summary>
        /// 建立时间
        /// </summary>
        public long create { get; set; }

        #endregion

        /// <summary>
        /// 支付完成后更新
        /// </summary>
        public void  updateFrom(MyContext db = null)
        {
            // newdb records whether this method created the context; only then does it save and
            // dispose. A context passed in keeps its tracked changes pending for the caller's
            // SaveChanges, as PayCheck relies on.
            var newdb = false;
            if (db == null)
            {
                newdb = true;
                db = new MyContext();
            }
            // The discount step runs only while the fee order is still unpaid (ispay == 0).
            // Because the branch below sets ispay to 1, a later call after that save does not
            // decrement again.
            if (this.from == "feeorder" && db.FeeOrder.Any(a => a.wkey == this.wkey && a.id == this.fromid && a.ispay == 0))
            {
                //处理优惠券信息（仅在缴费单转为已缴费时扣减一次）
                var discountIds = db.FeeOrderDetail.Where(a => a.wkey == this.wkey && a.feeorder == this.fromid && !string.IsNullOrEmpty(a.discountid)).Select(a => a.discountid).ToArray();
                if (discountIds.Length > 0)
                {
                    // Only the same wkey and student's discounts with times above zero match, so
                    // no count goes below zero here. A discount referenced by several detail lines
                    // loses just one use, because the id list only filters through Contains.
                    var discounts = db.Discount.Where(a => a.wkey == this.wkey && a.times > 0 && a.student == this.student && discountIds.Contains(a.id)).ToList();
                    if (discounts != null && discounts.Count > 0)
                    {
                        foreach (var discount in discounts)
                        {
                            discount.times--;
                        }
                        // These updates are saved by the same SaveChanges as the fee order below,
                        // or by the caller's.
                        db.UpdateRange(discounts);
                    }
                }
            }
            if (this.from == "retainer")
            {
                var model = db.RetainerFee.Where(a => a.wkey == this.wkey && a.id == this.fromid).FirstOrDefault();
                if (model != null)
                {
                    model.payid = this.id;
                    model.ispay = 1;
                    // The balance is the sum of this student's other paid retainer fees plus this
                    // one, leaving out fromid so it is never counted twice. For example, others
                    // totalling 100.5 plus 50 gives 150.5.
                    var balance = Math.Round(db.RetainerFee.Where(a => a.wkey == this.wkey && a.student == this.student && a.ispay == 1 && a.id != this.fromid).Sum(a => a.amount) + model.amount, 2);
                    model.balance = balance;
                    // The update stamp moves only when the payment time actually changes.
                    if (model.paytime != this.paytime)
                    {
                        model.paytime = this.paytime;
                        model.update = DateTools.GetUnix();
                    }
                    db.Update(model);
                    if (newdb)
                    {
                        db.SaveChanges();
                    }
                }
            }
            else if (this.from == "feeorder")
            {
                var model = db.FeeOrder.Where(a => a.wkey == this.wkey && a.id == this.fromid).FirstOrDefault();
                if (model != null)
                {
                    // paid takes the actual transaction amount (payamount), not the expected
                    // amount.
                    model.paid = this.payamount;
                    model.payid = this.id;
                    model.ispay = 1;
                    db.Update(model);
                    if (newdb)
                    {
                        db.SaveChanges();
                    }
                }
            }
            if (newdb)
            {
                db.Dispose();
            }
        }
        /// <summary>
        /// 生成交易单号
        /// </summary>
        public void CreatePayId()
        {
            // Builds the id from a fixed prefix, a second-resolution timestamp and 5 random
            // characters, replacing any earlier payid.
            this.payid = "171" + DateTools.Format("yyMMddHHmmss") + Wlniao.Text.StringUtil.CreateRndStr(5);
        }
        /// <summary>
        /// 检查支付状态
        /// </summary>
        public ApiResult<string> PayCheck(Wlniao.i.iCommon icommon)
        {
            var result = new ApiResult<string>();
            // A null icommon, a failed query or an empty transaction_id returns success false and
            // saves nothing.
            if (icommon != null){
                var orderResult = icommon.QueryWxPay(this.payid);
                if (orderResult.success && orderResult.data != null && !string.IsNullOrEmpty(orderResult.data.transaction_id))
                {
                    using var db = new MyContext();
                    this.payway = 3;
                    this.paytime = orderResult.data.PayTime;
                    // Divides the fee by 100 and rounds to two decimals, e.g. 12345 becomes
                    // 123.45.
                    this.payamount = Math.Round((orderResult.data.total_fee / 100.00), 2);
                    this.payorder = orderResult.data.transaction_id;
                    this.payee = orderResult.data.openid;
                    db.Update(this);
                    // updateFrom shares this context, so the Pay and source changes are committed
                    // together. Success means at least one row was written.
                    updateFrom(db);
                    result.success = db.SaveChanges() > 0;
                }
            }
            return result;
        }

        /// <summary>
        /// 缴费处理
        /// </summary>
        public static ApiResult<Models.Pay> ToPay(string wkey, string from, string fromid, Wlniao.i.iCommon icommon){
            var result = new ApiResult<Models.Pay>();
            if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(fromid))
            {
                result.message = "未指定要缴费的单据";
                return result;
            }

            var isnew = false;
            using var db = new Models.MyContext();
            // An existing Pay for the same wkey, from and fromid is reused, so repeat calls for
            // one source share one record.
            result.data = db.Pay.Where(a => a.wkey == wkey && a.from == from && a.fromid == fromid).FirstOrDefault();
            if (result.data == null || string.IsNullOrEmpty(result.data.id))
            {
                isnew = true;
                result.data = new Models.Pay()
                {
                    wkey = wkey,
                    id = Models.MyContext.NewId(),
                    from = from,
                    fromid = fromid,
                    amount = 0,
                    payid = "",
                    payway = 0,
                    payamount = 0,
                    payee = "",
                    remarks = "",
                    payorder = "",
                    ticket = 0,
                    paytime = 0,
                    create = DateTools.GetUnix()
                };
            }
            var title = "";
            var amount = 0.00;
            // The source is re-read only while unpaid (paytime 0); a paid record goes straight to
            // updateFrom below.
            if (result.data.paytime == 0)
            {
                if (result.data.from == "retainer")
                {
                    var order = db.RetainerFee.Where(a => a.wkey == wkey && a.id == fromid).FirstOrDefault();
                    if (order == null)
                    {
                        result.message = "要支付的订单无效";
                        return result;
                    }
                    result.data.organ = order.organ;
                    result.data.student = order.student;
                    if (order.type == 1)
                    {
                        title = "预缴充值";
                    }
                    else if (order.type == 2)
                    {
                        title = "预缴定金";
                    }
                    else
                    {
                        title = db.Student.Where(a => a.wkey == order.wkey && a.id == order.student).Select(a => a.name).FirstOrDefault();
                    }
                    amount = order.amount;
                }
                else if (result.data.from == "feeorder")
                {
                    var order = db.FeeOrder.Where(a => a.wkey == wkey && a.id == fromid).FirstOrDefault();
                    if (order == null)
                    {
                        result.message = "要支付的订单无效";
                        return result;
                    }
                    result.data.organ = order.organ;
                    result.data.student = order.student;
                    title = order.content;
                    // The amount due is fullprice minus discount, e.g. 500 - 50 = 450.
                    amount = order.fullprice - order.discount;
                }
                // A new payid is issued when none exists, or when a positive amount differs at two
                // decimals from the stored one. For example, stored 99.9 against current 89.9
                // compares "99.90" with "89.90", so a new payid and amount are set.
                if (string.IsNullOrEmpty(result.data.payid) || (amount > 0 && result.data.amount.ToString("F2") != amount.ToString("F2")))
                {
                    result.data.CreatePayId();
                    result.data.amount = Math.Round(amount, 2);
                }
            }
            if (result.data == null)
            {
                result.message = "要支付的订单无效";
            }
            else if (result.data.paytime > 0)
            {
                // For an already-paid record, the source is re-synced in updateFrom's own context
                // and success is reported without saving the Pay.
                result.data.updateFrom(null);
                result.success = true;
                result.message = "success";
            }
            else
            {
                if (isnew)
                    db.Add(result.data);
                else
                    db.Update(result.data);
                // Success requires exactly one written row: the added or updated Pay.
                if (db.SaveChanges() == 1)
                {
                    result.success = true;
                    result.message = "success";
                }
                else
                {
                    result.message = "订单获取失败，请重试";
                }
            }

            return result;
        }
    }
}
