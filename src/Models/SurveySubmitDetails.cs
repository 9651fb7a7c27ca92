using System.ComponentModel.DataAnnotations;
using Wlniao;
namespace Models
{
    /// <summary>
    /// 问卷填写详细信息
    /// </summary>
    public class SurveySubmitDetails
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
        /// 关联调查
        /// </summary>
        [Required]
        [StringLength(50)]
        public string surveys { get; set; }
        /// <summary>
        /// 关联调查记录
        /// </summary>
        [Required]
        [StringLength(50)]
        public string surveysubmit { get; set; }
        /// <summary>
        /// 序号
        /// </summary>
        [Required]
        [StringLength(50)]
        public string index { get; set; }
        /// <summary>
        /// 选中的项目
        /// 多个项目用“|”分割
        /// </summary>
        [Required]
        [StringLength(50)]
        public string flags { get; set; }
        /// <summary>
        /// 输入类信息
        /// </summary>
        [Required]
        [StringLength(2000)]
        public string input { get; set; }
        #endregion
    }
}
