using System.ComponentModel.DataAnnotations;

namespace Models
{
    /// <summary>
    /// 学生数据表模型
    /// </summary>
    public class Student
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
        /// 学生学号
        /// </summary>
        [StringLength(50)]
        public string studentid { get; set; }
        /// <summary>
        /// 学生姓名
        /// </summary>
        [Required]
        [StringLength(20)]
        public string name { get; set; }
        /// <summary>
        /// 学生姓名拼音
        /// </summary>
        [StringLength(50)]
        public string pinying { get; set; }
        /// <summary>
        /// 性别
        /// 0未知
        /// 1男
        /// 2女
        /// </summary>
        public int sex { get; set; }
        /// <summary>
        /// 身份证号
        /// </summary>
        [StringLength(20)]
        public string idnumber { get; set; }
        /// <summary>
        /// 学生头像
        /// 旧版头像已弃用
        /// </summary>
        [StringLength(150)]
        public string avatar { get; set; }
        /// <summary>
        /// 出生年份
        /// </summary>
        public int birthdayyear { get; set; }
        /// <summary>
        /// 出生月份
        /// </summary>
        public int birthdaymonth { get; set; }
        /// <summary>
        /// 出生日期
        /// </summary>
        public int birthdayday { get; set; }
        /// <summary>
        /// 入园/学年份
        /// 用于计算学生年级
        /// </summary>
        public int enrollmentyear { get; set; }
        /// <summary>
        /// 家长1与学生关系
        /// </summary>
        [StringLength(30)]
        public string relationship1 { get; set; }
        /// <summary>
        /// 家长1姓名
        /// </summary>
        [StringLength(20)]
        public string parentname1 { get; set; }
        /// <summary>
        /// 家长1联系方式
        /// </summary>
        [StringLength(20)]
        public string telnumber1 { get; set; }
        /// <summary>
        /// 家长2与学生关系
        /// </summary>
        [StringLength(30)]
        public string relationship2 { get; set; }
        /// <summary>
        /// 家长2姓名
        /// </summary>
        [StringLength(20)]
        public string parentname2 { get; set; }
        /// <summary>
        /// 家长2联系方式
        /// </summary>
        [StringLength(20)]
        public string telnumber2 { get; set; }
        /// <summary>
        /// 状态
        /// 0在读
        /// 1离校
        /// </summary>
        public int state { get; set; }
        /// <summary>
        /// 备注信息
        /// </summary>
        [StringLength(1000)]
        public string remarks { get; set; }
        /// <summary>
        /// 是否锁定生成入学
        /// 0未锁定
        /// 1已锁定
        /// </summary>
        public int islock { get; set; }
        /// <summary>
        /// 标记
        /// 0正常
        /// 1不可用
        /// 2已删除
        /// </summary>
        public int del { get; set; }
        #endregion
    }
}
