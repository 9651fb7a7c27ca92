using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
namespace Models
{
    /// <summary>
    /// 收费项目数据表模型
    /// </summary>
    public class FeeScale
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
        /// 缴费代码
        /// TEST开头的不计入报表
        /// </summary>
        [StringLength(50)]
        public string feenumber { get; set; }
        /// <summary>
        /// 项目名称
        /// </summary>
        [Required]
        [StringLength(50)]
        public string name { get; set; }
        /// <summary>
        /// 单价
        /// </summary>
        public double price { get; set; }
        /// <summary>
        /// 产品
        /// </summary>
        [StringLength(50)]
        public string product { get; set; }
        /// <summary>
        /// 备注信息
        /// </summary>
        [StringLength(500)]
        public string remarks { get; set; }
        /// <summary>
        /// 状态
        /// -1已删除
        /// 1启用
        /// 小于1视为停用
        /// </summary>
        public int state { get; set; }
        #endregion
        /// <summary>
        /// 数量（生成缴费单时使用）
        /// </summary>
        [NotMapped]
        public double count { get; set; }
        /// <summary>
        /// 时段（生成缴费单时使用）
        /// 开始 - 结束
        /// </summary>
        [NotMapped]
        public string date { get; set; }

    }
}
