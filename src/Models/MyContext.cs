/*
 * Configures Entity Framework Core for the school fee models on a MariaDB server through the MySQL
 * provider and exposes one DbSet per table. Every instance reads the static ConnectionString, so
 * it has to be set before the first context is used. NewId supplies the string keys that
 * controllers assign before adding rows.
 */
using System;
using Microsoft.EntityFrameworkCore;
namespace Models
{
    /// <summary>
    /// 数据库上下文
    /// </summary>
    public class MyContext : DbContext
    {
        /// <summary>
        /// 数据库连接（设置 ConnectionStrings:MyContext，由启动程序读取）
        /// </summary>
        public static string ConnectionString;
        /// <summary>
        /// Runs when a context is first used, so the provider gets whatever ConnectionString holds
        /// at that moment.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseMySql(ConnectionString, new MariaDbServerVersion(new Version(10, 11)));
        }
        /// <summary>
        /// 新数据编号（按创建时间排序；含"-"，不会是纯数字）
        /// </summary>
        public static string NewId()
        {
            // A 21-digit UTC timestamp down to 100-nanosecond ticks, a dash and 12 hex digits of a
            // GUID make 34 characters, within the 50-character key limit; the GUID part keeps ids
            // made in the same tick distinct.
            return DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }
        public DbSet<Classes> Classes { get; set; }
        public DbSet<Discount> Discount { get; set; }
        public DbSet<Entrance> Entrance { get; set; }
        public DbSet<FeeOrder> FeeOrder { get; set; }
        public DbSet<FeeOrderDetail> FeeOrderDetail { get; set; }
        public DbSet<FeeOrderMonthly> FeeOrderMonthly { get; set; }
        public DbSet<FeeScale> FeeScale { get; set; }
        public DbSet<Grade> Grade { get; set; }
        public DbSet<Pay> Pay { get; set; }
        public DbSet<Question> Question { get; set; }
        public DbSet<Questionary> Questionary { get; set; }
        public DbSet<QuestionOption> QuestionOption { get; set; }
        public DbSet<Refund> Refund { get; set; }
        public DbSet<RetainerFee> RetainerFee { get; set; }
        public DbSet<Staff> Staff { get; set; }
        public DbSet<Student> Student { get; set; }
        public DbSet<Surveys> Surveys { get; set; }
        public DbSet<SurveySubmit> SurveySubmit { get; set; }
        public DbSet<SurveySubmitDetails> SurveySubmitDetails { get; set; }
        public DbSet<Term> Term { get; set; }
        public DbSet<Token> Token { get; set; }
    }
}
