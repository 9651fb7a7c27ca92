using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Wlniao;
using Wlniao.Text;
using Wlniao.i;
using Wlniao.Mvc;

namespace App.Controllers
{
    /// <summary>
    /// 报表页面
    /// </summary>
    public partial class chartController : iController
    {
        /// <summary>
        /// 获取图表数据
        /// </summary>
        public JsonResult Data(string id, int? field)
        {
            var result = new ApiResult<object>();
            result.success = true;
            var fields = new List<string>();
            if (id == "zlqs" && field == 2)
            {
                //趋势分析
                fields.Add("周期");
                fields.Add("收费");
                fields.Add("退费");
            }
            else if (id == "fllb" && field == 1)
            {
                //收款分类
                fields.Add("分类");
                fields.Add("金额");
            }
            else if (id == "zflb" && field == 1)
            {
                //支付类别
                fields.Add("分类");
                fields.Add("金额");
            }
            else if (id == "bflb" && field == 0)
            {
                //班级分类-缴费班级比
                fields.Add("班级");
                fields.Add("学员");
                fields.Add("实缴");
            }
            else
            {
                result.success = false;
                result.message = "未知的报表代码";
            }
            if (result.success)
            {
                var data = new List<ChartItem>();
                for(var i = 1; i < 10; i++)
                {
                    var item = new List<object> { };

                    item.Add("标签"+ i);
                    if (fields.Count == 2)
                    {
                        item.Add(i * 100);
                    }
                    else
                    {
                        item.Add(i * 100);
                        item.Add(i * 10);
                    }
                    data.Add(new ChartItem(item));
                }
                result.data = new { 
                    fields = fields,
                    data = data
                };
            }
            return Json(result);
        }

        /// <summary>
        /// 首页柱状图数据
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public JsonResult bar(string id, string session)
        {
            var result = new ApiResult<object>();
            result.success = true;
            var fields = new List<string>();
            if (id == "feeClassChart")
            {
                //未实现
                fields.Add("班级");
                fields.Add("缴费金额");
            }
            else if (id == "feePurposeChart")
            {
                //未实现
                fields.Add("类型");
                fields.Add("金额");
            }
            else if (id == "feePayTypeChart")
            {
                //未实现
                fields.Add("方式");
                fields.Add("金额");
            }
            else
            {
                result.success = false;
                result.message = "未知的报表代码";
            }
            if (result.success)
            {
                var data = new List<ChartItem>();
                for (var i = 1; i < 10; i++)
                {
                    var item = new List<object> { };

                    item.Add("标签" + i);
                    item.Add(i * 100);
                    data.Add(new ChartItem(item));
                }
                result.data = new
                {
                    fields = fields,
                    data = data
                };
            }
            return Json(result);
        }

        /// <summary>
        /// 首页饼图数据
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public JsonResult pie(string id, string session)
        {
            var result = new ApiResult<object>();
            result.success = true;
            var fields = new List<string>();
            if (id == "feeGradeChart")
            {
                //未实现
                fields.Add("年级");
                fields.Add("缴费金额");
            }
            else
            {
                result.success = false;
                result.message = "未知的报表代码";
            }
            if (result.success)
            {
                var data = new List<ChartItem>();
                var item1 = new List<object> { };
                item1.Add("小班");
                item1.Add(7000);
                data.Add(new ChartItem(item1));
                var item2 = new List<object> { };
                item2.Add("中班");
                item2.Add(12000);
                data.Add(new ChartItem(item2));
                var item3 = new List<object> { };
                item3.Add("大班");
                item3.Add(28000);
                data.Add(new ChartItem(item3));
                result.data = new
                {
                    fields = fields,
                    data = data
                };
            }
            return Json(result);
        }

        public class ChartItem
        {
            /// <summary>
            /// 数据
            /// </summary>
            public IList<dynamic> values { get; set; }

            public ChartItem(IList<dynamic> items)
            {
                values = items;
            }
        }

    }
}
