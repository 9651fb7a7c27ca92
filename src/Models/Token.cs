/*
 * Persists key-to-token pairs and pushes them into Wlniao.i.iCommon's token store. Init loads all
 * stored tokens at once, and Set writes a single token. GetHost returns the key of a wkey's most
 * recently updated row.
 */
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Wlniao;
namespace Models
{
    /// <summary>
    /// 本地存储token
    /// 由于第三方服务预置数据的原因，需要适时本地存储数据
    /// </summary>
    public class Token
    {
        #region 属性
        /// <summary>
        /// token存储key
        /// </summary>
        [Key]
        [Required]
        [StringLength(50)]
        public string key { get; set; }
        /// <summary>
        /// 体系KEY
        /// </summary>
        [StringLength(50)]
        public string wkey { get; set; }
        /// <summary>
        /// token内容
        /// </summary>
        [StringLength(1000)]
        public string token { get; set; }
        /// <summary>
        /// 是否要求https访问
        /// 0|null不限制
        /// 1强制要求使用https
        /// </summary>
        public int https { get; set; }
        /// <summary>
        /// 更新时间
        /// </summary>
        public long update { get; set; }
        #endregion
        #region 扩展内容放这里
        /// <summary>
        /// token类初始化
        /// </summary>
        public static void Init(MyContext db = null)
        {
            var newdb = db == null;
            if(db == null){
                db = new MyContext();
            }
            var set = new List<KeyValuePair<string,string>>();
            // Rows with an empty token are skipped, so they never reach the token store.
            var list = db.Token.Where(a => !string.IsNullOrEmpty(a.token)).ToList();
            foreach(var m in list)
            {
                set.Add(new KeyValuePair<string, string>(m.key, m.token));
            }
            Wlniao.i.iCommon.SetToken(set.ToArray());
            if (newdb)
            {
                db.Dispose();
            }
        }
        /// <summary>
        /// 设置token
        /// </summary>
        public static void Set(string key, string wkey, string token, int https, bool save = false)
        {
            if (!string.IsNullOrEmpty(key))
            {
                if (save){
                    using var db = new MyContext();
                    var model = db.Token.Where(a => a.key == key).FirstOrDefault();
                    // A missing key is always inserted, even with an empty token.
                    if (model == null){
                        model = new Token() { key = key, wkey = wkey, token = token, https = https, update = DateTools.GetUnix() };
                        db.Add(model);
                    }else if (!string.IsNullOrEmpty(token)){
                        if (model.token != token || model.wkey != wkey){
                            // https is overwritten only by a positive value, so passing 0 keeps an
                            // earlier https requirement.
                            if(https > 0){
                                model.https = https;
                            }
                            model.wkey = wkey;
                            model.token = token;
                            model.update = DateTools.GetUnix();
                            db.Update(model);
                        }
                    }
                    // The store is refreshed only when one row was written. An unchanged token
                    // saves nothing and returns 0, so the store is left as is.
                    if (db.SaveChanges() == 1)
                    {
                        Wlniao.i.iCommon.SetToken(
                            new KeyValuePair<string, string>[] { new KeyValuePair<string, string>(model.key, model.token) }
                        );
                    }
                }
                else{
                    // Without save, the pair goes only to the token store and nothing is
                    // persisted.
                    Wlniao.i.iCommon.SetToken(
                        new KeyValuePair<string, string>[] { new KeyValuePair<string, string>(key, token) }
                    );
                }
            }
        }
        /// <summary>
        /// 获取API地址
        /// </summary>
        public static string GetHost(string wkey, MyContext db = null) {
            if (!string.IsNullOrEmpty(wkey))
            {
                // newdb is non-null only when this method creates the context, so the using
                // disposes just that one.
                using var newdb = db == null ? new Models.MyContext() : null;
                if (db == null) { db = newdb; }
                // Prefers the newest row that has a token and falls back to the newest row of any
                // kind. An empty or unknown wkey returns "".
                var model = db.Token.Where(a => a.wkey == wkey && !string.IsNullOrEmpty(a.token)).OrderByDescending(a => a.update).FirstOrDefault();
                if (model == null) {
                    model = db.Token.Where(a => a.wkey == wkey).OrderByDescending(a => a.update).FirstOrDefault();
                }
                if (model != null) {
                    return model.key;
                }
            }
            return "";
        }
        #endregion
    }
}
