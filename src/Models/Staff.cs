using System.ComponentModel.DataAnnotations;
namespace Models
{
    /// <summary>
    /// 员工数据表模型
    /// </summary>
    public class Staff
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
        /// 员工姓名
        /// </summary>
        [Required]
        [StringLength(50)]
        public string name { get; set; }
        /// <summary>
        /// 性别
        /// 0未知
        /// 1取值小男孩
        /// 2取值小女孩
        /// </summary>
        public int sex { get; set; }
        /// <summary>
        /// 员工头像
        /// 旧版头像已弃用
        /// </summary>
        [StringLength(150)]
        public string avatar { get; set; }
        /// <summary>
        /// 自由字段
        /// 职位名称
        /// </summary>
        [StringLength(50)]
        public string position { get; set; }
        /// <summary>
        /// 自由字段
        /// CORP：企业管理员
        /// ORGAN：机构管理员
        /// STAFF：员工
        /// </summary>
        [StringLength(50)]
        public string type { get; set; }
        /// <summary>
        /// 标记
        /// 0正常
        /// 1不可用
        /// 2已删除
        /// </summary>
        public int del { get; set; }
        #endregion

    }
}
