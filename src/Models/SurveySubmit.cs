using System.ComponentModel.DataAnnotations;
using Wlniao;
namespace Models
{
    /// <summary>
    /// 问卷填写记录
    /// </summary>
    public class SurveySubmit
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
        /// 调查编号
        /// </summary>
        [Required]
        [StringLength(50)]
        public string surveys { get; set; }
        /// <summary>
        /// 机构编号
        /// </summary>
        [Required]
        [StringLength(50)]
        public string organ { get; set; }
        /// <summary>
        /// 班级编号
        /// </summary>
        [Required]
        [StringLength(50)]
        public string classes { get; set; }
        /// <summary>
        /// 所属学生编号
        /// </summary>
        [Required]
        [StringLength(50)]
        public string student { get; set; }
        /// <summary>
        /// 填写家长编号
        /// </summary>
        [Required]
        [StringLength(50)]
        public string submitby { get; set; }
        /// <summary>
        /// 标记
        /// 0正常
        /// 1已删除
        /// </summary>
        public int isdel { get; set; }
        /// <summary>
        /// 建立时间
        /// </summary>
        public long create { get; set; }
        /// <summary>
        /// 填报时间
        /// </summary>
        public long submit { get; set; }
        /// <summary>
        /// 推送时间
        /// </summary>
        public long pushtime { get; set; }
        #endregion
    }
}
