/*
 * Stores a school term as a year plus a season code, and derives a display name that is not
 * persisted.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
namespace Models
{
    /// <summary>
    /// 学期数据表模型
    /// </summary>
    public class Term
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
        /// 学年
        /// 2006|2007|2008|2009|2010|2011|2012|2013|2014|2015|2016|2017|2018|2019|2020|2021|2022|2023|2024|2025|2026|2027|2028|2029|2030
        /// </summary>
        public int year { get; set; }
        /// <summary>
        /// 学期
        /// 1春
        /// 2夏
        /// 3秋
        /// 4冬
        /// </summary>
        public int term { get; set; }
        /// <summary>
        /// 备注信息
        /// </summary>
        [StringLength(1000)]
        public string remarks { get; set; }

        /// <summary>
        /// 状态
        /// 1关闭（默认）
        /// 2启用
        /// </summary>
        public int state { get; set; }
        /// <summary>
        /// 建立时间
        /// </summary>
        public long create { get; set; }
        #endregion
        /// <summary>
        /// 学期名称
        /// </summary>
        [NotMapped]
        public string name
        {
            get
            {
                var termname = "";
                // A year of 0 or less yields an empty name whatever the term.
                if(year > 0)
                {
                    switch (term)
                    {
                        // For example, year 2023 with term 3 gives "2023年秋".
                        case 1: termname = year + "年春"; break;
                        case 2: termname = year + "年夏"; break;
                        case 3: termname = year + "年秋"; break;
                        case 4: termname = year + "年冬"; break;
                        // A term outside 1 to 4 still yields the year, e.g. "2023年".
                        default: termname = year + "年"; break;
                    }
                }
                return termname;
            }
        }
    }
}
