using System.ComponentModel.DataAnnotations;
using Wlniao;
namespace Models
{
    /// <summary>
    /// 问卷组成问题列表
    /// </summary>
    public class Question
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
        /// 问卷编号
        /// </summary>
        [Required]
        [StringLength(50)]
        public string questionary { get; set; }
        /// <summary>
        /// 问题类型
        /// </summary>
        public int type { get; set; }
        /// <summary>
        /// 排序编号
        /// </summary>
        [StringLength(10)]
        public string index { get; set; }
        /// <summary>
        /// 标题
        /// </summary>
        [StringLength(200)]
        public string title { get; set; }
        /// <summary>
        /// 项目分类
        /// </summary>
        [StringLength(50)]
        public string category { get; set; }
        /// <summary>
        /// 建立时间
        /// </summary>
        public long create { get; set; }
        /// <summary>
        /// 标记
        /// 1已删除
        /// </summary>
        public int isdel { get; set; }
        #endregion

    }
}
