using System.ComponentModel.DataAnnotations;
namespace Models
{
    /// <summary>
    /// 缴费单明细数据表模型
    /// </summary>
    public class FeeOrderDetail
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
        /// 全额（单价×数量）
        /// </summary>
        public double amount { get; set; }
        /// <summary>
        /// 开始日期
        /// yyyy-MM-dd，未指定时为null
        /// </summary>
        [StringLength(50)]
        public string begintime { get; set; }
        /// <summary>
        /// 班级编号
        /// </summary>
        [Required]
        [StringLength(50)]
        public string classes { get; set; }
        /// <summary>
        /// 数量
        /// </summary>
        public double count { get; set; }
        /// <summary>
        /// 优惠金额
        /// </summary>
        public double discount { get; set; }
        /// <summary>
        /// 使用的优惠编号
        /// </summary>
        [StringLength(50)]
        public string discountid { get; set; }
        /// <summary>
        /// 结束日期
        /// yyyy-MM-dd，未指定时为null
        /// </summary>
        [StringLength(50)]
        public string endtime { get; set; }
        /// <summary>
        /// 缴费单编号
        /// </summary>
        [Required]
        [StringLength(50)]
        public string feeorder { get; set; }
        /// <summary>
        /// 收费项目
        /// </summary>
        [Required]
        [StringLength(50)]
        public string feescale { get; set; }
        /// <summary>
        /// 收费项目名称
        /// </summary>
        [Required]
        [StringLength(50)]
        public string feescalename { get; set; }
        /// <summary>
        /// 单价
        /// </summary>
        public double price { get; set; }
        /// <summary>
        /// 优惠说明
        /// </summary>
        [StringLength(100)]
        public string remark { get; set; }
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

    }
}
