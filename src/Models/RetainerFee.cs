using System.ComponentModel.DataAnnotations;
using Wlniao;
namespace Models
{
    /// <summary>
    /// 机构代收款数据表模型
    /// </summary>
    public class RetainerFee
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
        /// 款项金额
        /// </summary>
        public double amount { get; set; }
       /// <summary>
        /// 款项性质
        /// 1预交充值
        /// 2预交定金
        /// 3预交余额
        /// </summary>
        public int type { get; set; }
        /// <summary>
        /// 款项来源
        /// 1微信充值
        /// 2现金充值
        /// 3跳转系统
        /// 4水滴翼注入
        /// 5银行卡转入
        /// 6后台录入
        /// </summary>
        [StringLength(50)]
        public string source { get; set; }
        /// <summary>
        /// 款项用途
        /// 转入定金
        /// 转入余额
        /// 转入欠费
        /// </summary>
        [StringLength(50)]
        public string purpose { get; set; }
        /// <summary>
        /// 备注信息
        /// </summary>
        [StringLength(500)]
        public string remarks { get; set; }
        /// <summary>
        /// 款项缴费标识
        /// </summary>
        public int ispay { get; set; }
        /// <summary>
        /// 款项缴费编号
        /// </summary>
        [StringLength(50)]
        public string payid { get; set; }
        /// <summary>
        /// 建立时间
        /// </summary>
        public long create { get; set; }
        /// <summary>
        /// 更新时间
        /// </summary>
        public long update { get; set; }
        /// <summary>
        /// 付款时间
        /// </summary>
        public long paytime { get; set; }
        /// <summary>
        /// 账户余额
        /// </summary>
        public double balance { get; set; }
        #endregion
    }
}
