using System.ComponentModel.DataAnnotations;
namespace Models
{
    /// <summary>
    /// 优惠数据表模型
    /// </summary>
    public class Discount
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
        /// 建立时间
        /// </summary>
        public long create { get; set; }
        /// <summary>
        /// 提交优惠用户
        /// </summary>
        [StringLength(50)]
        public string createsid { get; set; }
        /// <summary>
        /// 收费项目
        /// </summary>
        [StringLength(50)]
        public string feescale { get; set; }
        /// <summary>
        /// 优惠方式
        /// 0按比例（quotiety为实付比例）
        /// 1统一折扣单价
        /// 2减免金额
        /// </summary>
        public int mode { get; set; }
        /// <summary>
        /// 优惠系数（比例、单价或减免金额）
        /// </summary>
        public double quotiety { get; set; }
        /// <summary>
        /// 优惠原因
        /// </summary>
        [StringLength(500)]
        public string reasons { get; set; }
        /// <summary>
        /// 审核状态
        /// 0草稿
        /// 1已驳回
        /// 2已提交
        /// 3已审核
        /// </summary>
        public int state { get; set; }
        /// <summary>
        /// 学生编号
        /// </summary>
        [Required]
        [StringLength(50)]
        public string student { get; set; }
        /// <summary>
        /// 学生学号
        /// </summary>
        [StringLength(50)]
        public string studentid { get; set; }
        /// <summary>
        /// 学生姓名
        /// </summary>
        [StringLength(50)]
        public string studentname { get; set; }
        /// <summary>
        /// 剩余可用次数
        /// </summary>
        public int times { get; set; }
        /// <summary>
        /// 优惠审核时间
        /// </summary>
        public long verify { get; set; }
        /// <summary>
        /// 审核优惠用户
        /// </summary>
        [StringLength(50)]
        public string verifysid { get; set; }
        #endregion

    }
}
