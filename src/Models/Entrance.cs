using System.ComponentModel.DataAnnotations;
namespace Models
{
    /// <summary>
    /// 入学记录数据表模型
    /// </summary>
    public class Entrance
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
        [StringLength(50)]
        public string classes { get; set; }
        /// <summary>
        /// 建立时间
        /// </summary>
        public long create { get; set; }
        /// <summary>
        /// 入学时段
        /// yyyy-MM-dd - yyyy-MM-dd
        /// </summary>
        [StringLength(50)]
        public string entertime { get; set; }
        /// <summary>
        /// 是否锁定
        /// 0未锁定
        /// 1已锁定
        /// </summary>
        public int islock { get; set; }
        /// <summary>
        /// 学生编号
        /// </summary>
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
