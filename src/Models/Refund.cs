using System.ComponentModel.DataAnnotations;
using Wlniao;
namespace Models
{
    /// <summary>
    /// 退费数据表模型
    /// </summary>
    public class Refund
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
        /// 提交退费用户
        /// </summary>
        [StringLength(50)]
        public string createsid { get; set; }
        /// <summary>
        /// 处理退费用户
        /// </summary>
        [StringLength(50)]
        public string verifysid { get; set; }
        /// <summary>
        /// 收费项目
        /// </summary>
        [StringLength(50)]
        public string feescale { get; set; }
        /// <summary>
        /// 收费项目名称
        /// </summary>
        [StringLength(50)]
        public string feescalename { get; set; }
        /// <summary>
        /// 应收单价
        /// </summary>
        [StringLength(10)]
        public string price { get; set; }
        /// <summary>
        /// 数量
        /// </summary>
        public double count { get; set; }
        /// <summary>
        /// 全额单价
        /// </summary>
        public double amount { get; set; }
        /// <summary>
        /// 退费原因
        /// </summary>
        [StringLength(500)]
        public string reasons { get; set; }
        /// <summary>
        /// 支付方式
        /// 1微信支付
        /// 2支付宝付款
        /// 3现金付款
        /// 4ETC银行卡转账
        /// 5水滴翼扣费
        /// 6预付扣款
        /// </summary>
        public int payway { get; set; }
        /// <summary>
        /// 退费状态
        /// 1提交退费申请
        /// 2退费审核完成/已退款
        /// </summary>
        public int state { get; set; }
        /// <summary>
        /// 退费审核时间
        /// </summary>
        public long verify { get; set; }
        /// <summary>
        /// 建立时间
        /// </summary>
        public long create { get; set; }
        #endregion

    }
}
