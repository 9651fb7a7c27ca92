using System.ComponentModel.DataAnnotations;
namespace Models
{
    /// <summary>
    /// 缴费单按月扣费数据表模型
    /// </summary>
    public class FeeOrderMonthly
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
        /// 扣费金额
        /// </summary>
        public double amount { get; set; }
        /// <summary>
        /// 数量
        /// </summary>
        public double count { get; set; }
        /// <summary>
        /// 建立时间
        /// </summary>
        public long create { get; set; }
        /// <summary>
        /// 缴费单明细编号
        /// </summary>
        [Required]
        [StringLength(50)]
        public string detailid { get; set; }
        /// <summary>
        /// 收费项目
        /// </summary>
        [Required]
        [StringLength(50)]
        public string feescale { get; set; }
        /// <summary>
        /// 是否锁定
        /// 0未锁定
        /// 1已锁定
        /// </summary>
        public int islock { get; set; }
        /// <summary>
        /// 月份
        /// </summary>
        public int month { get; set; }
        /// <summary>
        /// 缴费单编号
        /// </summary>
        [Required]
        [StringLength(50)]
        public string orderid { get; set; }
        /// <summary>
        /// 单价
        /// </summary>
        public double price { get; set; }
        /// <summary>
        /// 操作用户
        /// </summary>
        [Required]
        [StringLength(50)]
        public string sid { get; set; }
        /// <summary>
        /// 年份
        /// </summary>
        public int year { get; set; }
        #endregion

    }
}
