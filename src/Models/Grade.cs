using System.ComponentModel.DataAnnotations;
namespace Models
{
    /// <summary>
    /// 班级学期年级数据表模型
    /// </summary>
    public class Grade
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
        [StringLength(50)]
        public string organ { get; set; }
        /// <summary>
        /// 班级编号
        /// </summary>
        [StringLength(50)]
        public string classes { get; set; }
        /// <summary>
        /// 建立时间
        /// </summary>
        public long create { get; set; }
        /// <summary>
        /// 年级
        /// 枚举键Grade-n
        /// </summary>
        [StringLength(50)]
        public string grade { get; set; }
        /// <summary>
        /// 学期编号
        /// </summary>
        [Required]
        [StringLength(50)]
        public string term { get; set; }
        #endregion

    }
}
