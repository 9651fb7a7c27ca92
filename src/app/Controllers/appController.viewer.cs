/*
 * Serves a student's fee bill through one action, viewer, which loads the bill by its id and the
 * current _wkey, then branches on method. The list branch returns the bill's items as JSON and,
 * when asked, first recomputes every discount and the bill totals. The append, count, picker and
 * remove branches each change one item and keep the bill's fullprice, discount and content in
 * step. Before any change, each branch looks up the Pay row tied to the bill and refuses if it has
 * a positive paytime. Any other method renders the page, or redirects to the ticket page when the
 * bill is paid. The same three-mode discount rule is repeated in list, append and count, so a
 * change to it must be made in all three places.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Wlniao;
using Wlniao.Text;
using Models;

namespace App.Controllers
{
    public partial class appController : Wlniao.i.iController
    {
        #region 缴费单查看(charge/viewer)
        /// <summary>
        /// Returns JSON for list, append, picker, count and remove, and the viewer page otherwise.
        /// An invalid bill leaves errorMsg set and still renders the page.
        /// </summary>
        public IActionResult viewer()
        {
            string _id = GetRequest("id", "");
            // Both the tenant key and the id must match, so an id belonging to another _wkey
            // yields null.
            FeeOrder row = db.FeeOrder.Where(a => a.wkey == _wkey && a.id == _id).FirstOrDefault();
            // A bill without a student is treated as invalid, because every discount lookup below
            // keys on row.student.
            if (row == null || string.IsNullOrEmpty(row.student))
            {
                errorMsg = "您要查看的缴费单无效";
            }
            else
            {
                // Each JSON branch returns early; only the default branch falls through to the
                // view at the end.
                if (method == "list")
                {
                    // Kept as a query rather than a list. It runs again for the Count and the
                    // ordered read below, so those reads see what the recompute saved.
                    IQueryable<FeeOrderDetail> details = db.FeeOrderDetail.Where(a => a.wkey == _wkey && a.feeorder == _id);
                    // With first=true an unpaid bill's totals are rebuilt from zero rather than
                    // adjusted, so any drift in fullprice or discount is cleared before listing.
                    if (GetRequest("first", "").ToLower() == "true" && row.ispay == 0)
                    {
                        row.fullprice = 0;
                        row.discount = 0;
                        foreach (var detail in details.ToList())
                        {
                            // Each item is reset to undiscounted before the rule is applied, so an
                            // item whose discount no longer matches ends with discount 0 and an
                            // empty remark.
                            detail.amount = detail.price * detail.count;
                            detail.discountid = "";
                            detail.discount = 0;
                            detail.remark = "";
                            //获取当前学员的优惠设置
                            Discount d = db.Discount.Where(a => a.wkey == _wkey && a.student == row.student && a.state == 3 && a.times > 0 && a.feescale == detail.feescale).FirstOrDefault();
                            // Only the first discount for this student with state 3, positive
                            // times and the same feescale is used. If there is none, the item
                            // stays at full price.
                            if (d != null)
                            {
                                // Mode 0 is a rate: quotiety is the fraction of the price that is
                                // paid. Price 100, count 2 and quotiety 0.8 give amount 200,
                                // discount 200 - 80*2 = 40, and a remark starting 8.0. A quotiety
                                // of 1 or more matches no branch.
                                if (d.mode == 0 && d.quotiety < 1)
                                {
                                    #region 添加折扣优惠
                                    detail.discountid = d.id;   //记录使用的折扣ID
                                    // A quotiety of zero or below discounts the whole amount.
                                    if (d.quotiety > 0)
                                    {
                                        detail.remark = (d.quotiety * 10).ToString("F1") + "折";
                                        detail.discount = detail.amount - (d.quotiety * detail.price) * detail.count;
                                    }
                                    else
                                    {
                                        detail.remark = "全免";
                                        detail.discount = detail.amount;
                                    }
                                    #endregion
                                }
                                else if (d.mode == 1 && d.quotiety >= 0 && d.quotiety < detail.price)
                                {

                                    #region 统一设置折扣价格
                                    // Mode 1 sets a fixed unit price and applies only when it is
                                    // below the item price. Quotiety 60, price 100 and count 2
                                    // give discount 200 - 120 = 80.
                                    detail.discountid = d.id;   //记录使用的折扣ID
                                    detail.discount = detail.amount - d.quotiety * detail.count;
                                    detail.remark = "折扣价：" + d.quotiety.ToString("F2");
                                    #endregion
                                }
                                else if (d.mode == 2 && d.quotiety >= 0)
                                {
                                    #region 减免金额
                                    detail.discountid = d.id;   //记录使用的折扣ID
                                    // Mode 2 takes a fixed sum off the whole item, capped at its
                                    // amount. Quotiety 50 on an amount of 200 gives 50; quotiety
                                    // 300 gives 200.
                                    detail.discount = d.quotiety < detail.amount ? d.quotiety : detail.amount;
                                    detail.remark = "减免：" + detail.discount.ToString("F2");
                                    #endregion
                                }
                            }
                            // The discount is added for every item, zero when none applied, so the
                            // bill discount equals the sum of the item discounts.
                            row.discount += detail.discount;
                            row.fullprice += detail.price * detail.count;
                            db.Update(detail);
                        }
                        db.Update(row);
                        // Saves all items and the bill together before the list below is read.
                        db.SaveChanges();
                    }
                    if (details.Count() > 0)
                    {
                        List<object> items = new List<object>();
                        // Items with the largest payable sum (amount minus discount) come first.
                        foreach (var detail in details.OrderByDescending(a => a.amount - a.discount))
                        {
                            // count is shown with one decimal and a trailing .0 dropped, so 2
                            // shows as 2 and 1.5 as 1.5. amount here is the payable sum after
                            // discount, not the stored amount.
                            items.Add(new
                            {
                                rowid = detail.id,
                                name = detail.feescalename,
                                price = detail.price.ToString("F2"),
                                count = detail.count.ToString("F1").Replace(".0", ""),
                                discountid = detail.discountid,
                                discount = detail.discount.ToString("F2"),
                                amount = (detail.amount - detail.discount).ToString("F2"),
                                times = new string[] { detail.begintime, detail.endtime },
                                remark = detail.remark
                            });
                        }
                        return Json(items);
                    }
                    // An empty bill returns an empty JSON array rather than a message object.
                    return JsonStr("[]");
                }
                else if (method == "append")
                {
                    //添加收费项目
                    var feescale = GetRequest("feescale", "");
                    var fee = string.IsNullOrEmpty(feescale) ? null : db.FeeScale.Where(a => a.wkey == _wkey && a.id == feescale).FirstOrDefault();
                    // The fee scale must exist and belong to the same organ as the bill.
                    if (fee == null || fee.organ != row.organ)
                    {
                        return Json(new { message = "请选择要添加的收费项目" });
                    }
                    // Only a payment with a positive paytime blocks changes; an existing but
                    // unpaid Pay row does not.
                    var pay = db.Pay.Where(a => a.wkey == _wkey && a.from == "feeorder" && a.fromid == row.id).FirstOrDefault();
                    if (pay != null && pay.paytime > 0)
                    {
                        return Json(new { message = "禁止删除已缴费的记录" });
                    }

                    // A fee scale may appear only once per bill. A repeat is refused at the end of
                    // this branch, and its count must be edited instead.
                    FeeOrderDetail detail = db.FeeOrderDetail.Where(a => a.wkey == _wkey && a.feeorder == row.id && a.feescale == feescale).FirstOrDefault();
                    if (detail == null)
                    {
                        detail = new FeeOrderDetail();
                        detail.id = MyContext.NewId();
                        detail.wkey = _wkey;
                        // A new item copies term, organ, classes and student from the bill, and
                        // starts at count 1 with the fee's current price.
                        detail.term = row.term;
                        detail.organ = row.organ;
                        detail.classes = row.classes;
                        detail.student = row.student;
                        detail.feeorder = row.id;
                        detail.feescale = fee.id;
                        detail.price = fee.price;
                        detail.begintime = GetRequest("begintime", ""); ;
                        detail.endtime = GetRequest("endtime", ""); ;
                        detail.count = 1;
                        detail.amount = detail.price * detail.count;
                        detail.feescalename = fee.name;
                        detail.discountid = "";
                        detail.discount = 0;
                        detail.remark = "";
                        //获取当前学员的优惠设置
                        Discount d = db.Discount.Where(a => a.wkey == _wkey && a.student == row.student && a.state == 3 && a.times > 0 && a.feescale == detail.feescale).FirstOrDefault();
                        if (d != null)
                        {
                            if (d.mode == 0 && d.quotiety < 1)
                            {
                                #region 添加折扣优惠
                                detail.discountid = d.id;   //记录使用的折扣ID
                                if (d.quotiety > 0)
                                {
                                    detail.remark = (d.quotiety * 10).ToString("F1") + "折";
                                    detail.discount = detail.amount - (d.quotiety * detail.price) * detail.count;
                                }
                                else
                                {
                                    detail.discount = detail.amount;
                                    detail.remark = "全免";
                                }
                                #endregion
                            }
                            else if (d.mode == 1 && d.quotiety >= 0 && d.quotiety < fee.price)
                            {

                                #region 统一设置折扣价格
                                // This branch is guarded by fee.price, which equals detail.price
                                // for a new item.
                                detail.discountid = d.id;   //记录使用的折扣ID
                                detail.discount = detail.amount - d.quotiety * detail.count;
                                detail.remark = "折扣价：" + d.quotiety.ToString("F2");
                                #endregion
                            }
                            else if (d.mode == 2 && d.quotiety >= 0)
                            {
                                #region 减免金额
                                detail.discountid = d.id;   //记录使用的折扣ID
                                detail.discount = d.quotiety < detail.amount ? d.quotiety : detail.amount;
                                detail.remark = "减免：" + detail.discount.ToString("F2");
                                #endregion
                            }
                            // Unlike list, the bill discount grows only when a discount record
                            // exists. The result is the same, since an unmatched new item keeps
                            // discount 0.
                            row.discount += detail.discount;
                        }
                        // content holds the item names joined by this separator; remove rebuilds
                        // it from the items that remain.
                        row.content += "、" + detail.feescalename;
                        row.fullprice += detail.price * detail.count;
                        db.Update(row);
                        db.Add(detail);
                        // Success requires exactly two written rows: the updated bill and the new
                        // item.
                        if (db.SaveChanges() == 2)
                        {
                            return Json(new { success = true, message = "保存成功" });
                        }
                        return Json(new { message = "操作保存失败，请稍后再试" });
                    }
                    return Json(new { message = "收费项目已存在，请直接编辑数量" });
                }
                else if (method == "picker")
                {
                    string rowid = GetRequest("rowid", "");
                    // The item must belong to this bill, not merely match rowid.
                    FeeOrderDetail row_detail = string.IsNullOrEmpty(rowid) ? null : db.FeeOrderDetail.Where(a => a.wkey == _wkey && a.feeorder == row.id && a.id == rowid).FirstOrDefault();
                    if (row_detail == null)
                    {
                        return Json(new { message = "要编辑的项目无效" });
                    }
                    var pay = db.Pay.Where(a => a.wkey == _wkey && a.from == "feeorder" && a.fromid == row.id).FirstOrDefault();
                    if (pay != null && pay.paytime > 0)
                    {
                        return Json(new { message = "禁止编辑已缴费的记录" });
                    }
                    // picker changes only the item's date range and leaves prices and totals
                    // untouched, so one written row is expected.
                    row_detail.begintime = GetRequest("begintime", "");
                    row_detail.endtime = GetRequest("endtime", "");
                    db.Update(row_detail);
                    if (db.SaveChanges() == 1)
                    {
                        return Json(new { success = true, message = "保存成功" });
                    }
                    return Json(new { message = "操作保存失败，请稍后再试" });
                }
                else if (method == "count")
                {
                    string rowid = GetRequest("rowid", "");
                    double count = Wlniao.Convert.ToDouble(GetRequest("count", ""));
                    // Counts may be fractional; zero and negative values are refused before any
                    // lookup.
                    if (count <= 0)
                    {
                        return Json(new { message = "您输入的数量无效，请重新输入" });
                    }
                    FeeOrderDetail row_detail = string.IsNullOrEmpty(rowid) ? null : db.FeeOrderDetail.Where(a => a.wkey == _wkey && a.feeorder == row.id && a.id == rowid).FirstOrDefault();
                    if (row_detail == null)
                    {
                        return Json(new { message = "要编辑的项目无效" });
                    }
                    var pay = db.Pay.Where(a => a.wkey == _wkey && a.from == "feeorder" && a.fromid == row.id).FirstOrDefault();
                    if (pay != null && pay.paytime > 0)
                    {
                        return Json(new { message = "禁止编辑已缴费的记录" });
                    }
                    // The item's old share is taken out of the bill first and the new share added
                    // back after recomputing. With price 100, old count 2 and discount 40,
                    // fullprice drops by 200 and discount by 40. A new count of 3 at quotiety 0.8
                    // then gives amount 300 and discount 60, which are added back.
                    row.fullprice = row.fullprice - row_detail.price * row_detail.count;
                    row.discount = row.discount - row_detail.discount;
                    row_detail.count = count;
                    row_detail.amount = row_detail.price * count;
                    row_detail.discountid = "";
                    row_detail.discount = 0;
                    row_detail.remark = "";
                    //获取当前学员的优惠设置
                    Discount d = db.Discount.Where(a => a.wkey == _wkey && a.student == row.student && a.state == 3 && a.times > 0 && a.feescale == row_detail.feescale).FirstOrDefault();
                    if (d != null)
                    {
                        if (d.mode == 0 && d.quotiety < 1)
                        {
                            #region 添加折扣优惠
                            row_detail.discountid = d.id;   //记录使用的折扣ID
                            if (d.quotiety > 0)
                            {
                                row_detail.remark = (d.quotiety * 10).ToString("F1") + "折";
                                row_detail.discount = row_detail.amount - (d.quotiety * row_detail.price) * row_detail.count;
                            }
                            else
                            {
                                row_detail.discount = row_detail.amount;
                                row_detail.remark = "全免";
                            }
                            #endregion
                        }
                        else if (d.mode == 1 && d.quotiety >= 0 && d.quotiety < row_detail.price)
                        {
                            #region 统一设置折扣价格
                            row_detail.discountid = d.id;   //记录使用的折扣ID
                            row_detail.discount = row_detail.amount - d.quotiety * row_detail.count;
                            row_detail.remark = "折扣价：" + d.quotiety.ToString("F2");
                            #endregion
                        }
                        else if (d.mode == 2 && d.quotiety >= 0)
                        {
                            #region 减免金额
                            row_detail.discountid = d.id;   //记录使用的折扣ID
                            row_detail.discount = d.quotiety < row_detail.amount ? d.quotiety : row_detail.amount;
                            row_detail.remark = "减免：" + row_detail.discount.ToString("F2");
                            #endregion
                        }
                        // The bill discount takes the item's new discount only when a discount
                        // record exists.
                        row.discount += row_detail.discount;
                    }
                    row.fullprice += row_detail.price * row_detail.count;
                    db.Update(row_detail);
                    db.Update(row);
                    // Success needs both the item and the bill written.
                    if (db.SaveChanges() == 2)
                    {
                        return Json(new { success = true, message = "保存成功" });
                    }
                    return Json(new { message = "操作保存失败，请稍后再试" });
                }
                else if (method == "remove")
                {
                    //移除收费项目
                    string rowid = GetRequest("rowid", "");
                    FeeOrderDetail row_detail = string.IsNullOrEmpty(rowid) ? null : db.FeeOrderDetail.Where(a => a.wkey == _wkey && a.feeorder == row.id && a.id == rowid).FirstOrDefault();
                    if (row_detail == null)
                    {
                        return Json(new { message = "要移除的项目无效" });
                    }
                    // A bill must keep at least one item. Removing the last one is refused, and
                    // the whole bill has to be deleted instead.
                    if (db.FeeOrderDetail.Where(a => a.wkey == _wkey && a.feeorder == row.id).Count() <= 1)
                    {
                        return Json(new { message = "最后一项收费标准禁止移除，请直接删除缴费单" });
                    }
                    var pay = db.Pay.Where(a => a.wkey == _wkey && a.from == "feeorder" && a.fromid == row.id).FirstOrDefault();
                    if (pay != null && pay.paytime > 0)
                    {
                        return Json(new { message = "禁止删除已缴费的记录" });
                    }
                    // Names are rebuilt from the stored items other than the one being removed,
                    // since the removal is not yet saved.
                    row.content = StringUtil.Join("、", db.FeeOrderDetail.Where(a => a.wkey == _wkey && a.feeorder == row.id && a.id != rowid).Select(a => a.feescalename).ToArray());
                    // Takes the item's full price and discount out of the bill totals.
                    row.fullprice = row.fullprice - row_detail.price * row_detail.count;
                    row.discount = row.discount - row_detail.discount;
                    db.Remove(row_detail);
                    db.Update(row);
                    if (db.SaveChanges() == 2)
                    {
                        return Json(new { success = true, message = "保存成功" });
                    }
                    return Json(new { message = "操作保存失败，请稍后再试" });
                }
                else
                {
                    // A paid bill redirects to the ticket page for its Pay id instead of showing
                    // the editor.
                    Pay pay = db.Pay.Where(a => a.wkey == _wkey && a.from == "feeorder" && a.fromid == row.id).FirstOrDefault();
                    if (pay != null && pay.paytime > 0)
                    {
                        pay.updateFrom(null);
                        return Redirect("/ticket?id=" + pay.id);
                    }
                    var student = db.Student.Where(a => a.wkey == row.wkey && a.id == row.student).FirstOrDefault();
                    // Date defaults come from DateTools.Format in yyyy-MM-dd form and are replaced
                    // below when an entrance time exists.
                    ViewBag.BeginTime = DateTools.Format("yyyy-MM-dd");
                    ViewBag.EndTime = DateTools.Format("yyyy-MM-dd");
                    ViewBag.OrderId = row.id;
                    ViewBag.Organ = row.organ;
                    ViewBag.IsPay = (row.ispay > 0);
                    ViewBag.Classes = row.classes;
                    ViewBag.StudentId = student?.studentid;
                    ViewBag.StudentName = student?.name;
                    // Looks up the student's Entrance in the bill's classes, taking the latest
                    // entertime first.
                    Entrance ent = db.Entrance.Where(a => a.wkey == _wkey && a.classes == row.classes && a.student == row.student).OrderByDescending(c => c.entertime).FirstOrDefault();
                    if (ent != null && !string.IsNullOrEmpty(ent.entertime))
                    {
                        // entertime holds a range split on either separator. The first part
                        // becomes the begin time and the second the end time.
                        string[] s_times = ent.entertime.SplitBy(new string[] { " - ", " 至 " });
                        ViewBag.BeginTime = s_times[0];
                        ViewBag.EndTime = s_times[1];
                    }
                    // The student id label comes from icommon, with the second argument as its
                    // default text.
                    ViewBag.Label_StudentId = icommon.GetLabel("studentid", "学号"); ;
                }
            }
            // Reached both for the page branch and for an invalid bill, where errorMsg carries the
            // message.
            return View("~/Views/charge/viewer.cshtml");
        }
        #endregion
    }
}
