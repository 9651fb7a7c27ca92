using System.ComponentModel.DataAnnotations;
using Wlniao;
namespace Models
{
    /// <summary>
    /// 问卷主表（推送记录）
    /// </summary>
    public class Surveys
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
        /// 标题
        /// </summary>
        [Required]
        [StringLength(100)]
        public string title { get; set; }
        /// <summary>
        /// 关联问卷
        /// </summary>
        [Required]
        [StringLength(50)]
        public string questionary { get; set; }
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
        /// 自定义学生编号
        /// 大于0时指向具体学生
        /// </summary>
        [Required]
        [StringLength(50)]
        public string student { get; set; }
        /// <summary>
        /// 状态
        /// 1拟制
        /// 2提交
        /// 3截止
        /// </summary>
        public int state { get; set; }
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
        #endregion
    }
}
