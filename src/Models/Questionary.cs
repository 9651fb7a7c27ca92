using System.ComponentModel.DataAnnotations;
using Wlniao;
namespace Models
{
    /// <summary>
    /// 问卷调查标准库
    /// </summary>
    public class Questionary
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
        /// 问卷名称
        /// </summary>
        [StringLength(50)]
        public string name { get; set; }
        /// <summary>
        /// 问卷简介
        /// </summary>
        [StringLength(500)]
        public string outline { get; set; }
        /// <summary>
        /// 问题分类
        /// 多个类型请用“|”进行分割
        /// 分类定义保存在机构参数表中
        /// API中只传递下标，ASP.API后端根据机构参数获取分类文本
        /// </summary>
        [StringLength(500)]
        public string categories { get; set; }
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
