using System.ComponentModel.DataAnnotations;
namespace Models
{
    /// <summary>
    /// 班级数据表模型
    /// </summary>
    public class Classes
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
        /// 年级
        /// 建立时置空，各学期年级见Grade
        /// </summary>
        [Required]
        [StringLength(50)]
        public string grade { get; set; }
        /// <summary>
        /// 班级名称
        /// </summary>
        [Required]
        [StringLength(50)]
        public string name { get; set; }
        /// <summary>
        /// 备注信息
        /// </summary>
        [StringLength(1000)]
        public string remarks { get; set; }
        /// <summary>
        /// 排序编号
        /// </summary>
        public int sort { get; set; }
        /// <summary>
        /// 状态
        /// -1已删除
        /// 1正常
        /// </summary>
        public int state { get; set; }
        #endregion

    }
}
