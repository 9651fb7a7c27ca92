/*
 * Fee order record for one student in one term and class, holding the full price, discount, amount
 * paid, payment flags and the state of its last push notice. WxPush finds the student by wkey and
 * id and collects the parent phone numbers. It posts a notice with the amount due through the
 * iCommon "wx"/"push" call, then writes the push state and reply text back onto this record and
 * saves it through the given context.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Wlniao;
namespace Models
{
    /// <summary>
    /// 缴费单数据表模型
    /// </summary>
    public class FeeOrder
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
        /// 班级编号
        /// </summary>
        [Required]
        [StringLength(50)]
        public string classes { get; set; }
        /// <summary>
        /// 缴费内容（项目名称以“、”连接）
        /// </summary>
        [StringLength(200)]
        public string content { get; set; }
        /// <summary>
        /// 建立时间
        /// </summary>
        public long create { get; set; }
        /// <summary>
        /// 优惠金额
        /// </summary>
        public double discount { get; set; }
        /// <summary>
        /// 应收全额
        /// </summary>
        public double fullprice { get; set; }
        /// <summary>
        /// 是否已缴费
        /// 0未缴费
        /// 1已缴费
        /// </summary>
        public int ispay { get; set; }
        /// <summary>
        /// 是否按月扣费
        /// 0否
        /// 1是
        /// </summary>
        public int monthly { get; set; }
        /// <summary>
        /// 实付金额
        /// </summary>
        public double paid { get; set; }
        /// <summary>
        /// 付款单编号
        /// </summary>
        [StringLength(50)]
        public string payid { get; set; }
        /// <summary>
        /// 推送返回信息
        /// </summary>
        [StringLength(500)]
        public string pushreturn { get; set; }
        /// <summary>
        /// 推送状态
        /// 0未推送 1已推送 -1推送失败
        /// </summary>
        public int pushstate { get; set; }
        /// <summary>
        /// 备注信息
        /// </summary>
        [StringLength(500)]
        public string remarks { get; set; }
        /// <summary>
        /// 学生编号
        /// </summary>
        [Required]
        [StringLength(50)]
        public string student { get; set; }
        /// <summary>
        /// 学期编号
        /// </summary>
        [Required]
        [StringLength(50)]
        public string term { get; set; }
        #endregion

        /// <summary>
        /// 通过 iCenter 向学员家长（登记的手机号）推送缴费通知，并记录推送结果
        /// </summary>
        public ApiResult<string> WxPush(Wlniao.i.iCommon icommon, MyContext db)
        {
            var student = db.Student.Where(a => a.wkey == this.wkey && a.id == this.student).FirstOrDefault();
            // Blank numbers are dropped, so a missing student and a student with both numbers
            // empty both end up with an empty array.
            var mobiles = student == null ? new string[0] : new[] { student.telnumber1, student.telnumber2 }.Where(a => !string.IsNullOrEmpty(a)).ToArray();
            if (mobiles.Length == 0)
            {
                // This early return leaves pushstate and pushreturn unchanged and saves nothing.
                return new ApiResult<string>() { message = "学员未登记家长手机号，无法推送" };
            }
            // The amount sent is fullprice minus discount, rounded to two places; for example,
            // 120.5 minus 20.256 gives 100.244, which is sent as 100.24.
            var result = icommon.Post<string>("wx", "push", Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                mobiles,
                title = student.name + "的缴费通知",
                content = this.content,
                amount = Math.Round(this.fullprice - this.discount, 2),
                url = "/wx/orderview?id=" + this.id
            }), new KeyValuePair<string, string>[0]);
            // Any failed post is recorded as -1, so 0 stays only on orders that were never pushed.
            this.pushstate = result.success ? 1 : -1;
            // A null message is stored as an empty string, and a longer reply is cut to its first
            // 500 characters to fit the 500-length limit, so a 620-character reply keeps 500.
            this.pushreturn = (result.message ?? "").Length > 500 ? result.message.Substring(0, 500) : (result.message ?? "");
            // Update marks the whole entity as modified, so every column of this order is written,
            // not only the two push fields.
            db.Update(this);
            db.SaveChanges();
            return result;
        }
    }
}
