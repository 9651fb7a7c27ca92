using System.ComponentModel.DataAnnotations;
using Wlniao;
namespace Models
{
    /// <summary>
    /// 问题选项列表
    /// </summary>
    public class QuestionOption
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
        /// 所属问题
        /// </summary>
        [StringLength(50)]
        public string question { get; set; }
        /// <summary>
        /// 选项标识
        /// </summary>
        [StringLength(10)]
        public string flag { get; set; }
        /// <summary>
        /// 选项标题
        /// </summary>
        [StringLength(100)]
        public string title { get; set; }
        /// <summary>
        /// 是否需要录入（描述类型）
        /// </summary>
        public int isinput { get; set; }
        /// <summary>
        /// 标记
        /// 1已删除
        /// </summary>
        public int isdel { get; set; }
        #endregion
    }
}
