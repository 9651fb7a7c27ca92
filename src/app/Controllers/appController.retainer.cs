/*
 * Manages a student's prepaid-fee ledger through one action that branches on the method request
 * value. "set" and "refund" add unpaid records, "verify" marks a record paid and stores the
 * running balance, "pager" and "total" read the ledger, and "del" removes an unpaid record along
 * with its linked Pay row. New records start with ispay 0, paytime 0 and no balance, so verify
 * must run before a record counts in "total" or shows a balance in "pager". When no method
 * matches, the retainer page is rendered, prefilled from the student parameter.
 */
using Wlniao;
using Wlniao.Data;
using Wlniao.Log;
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Wlniao.Text;

namespace App.Controllers
{
    /// <summary>
    /// 续费充值
    /// </summary>
    public partial class appController : Wlniao.i.iController
    {
        /// <summary>
        /// 收费管理 => 结算与流水
        /// </summary>
        public IActionResult retainer()
        {
            // Each validation failure returns early with its own message wrapped in Suc<string>,
            // so the order of the checks decides which message the user sees first.
            if(method == "set")
            {
                //开始执行录入
                string _organ = GetRequest("organ","");
                string _student = GetRequest("student","");
                string _amount = GetRequest("amount","");
                int _type = GetRequestInt("type");
                string _purpose = GetRequest("purpose","");
                string _remarks = GetRequest("remarks","");
                double _amount_val = 0;
                if (string.IsNullOrEmpty(_student))
                {
                    return Json(new Suc<string>("缴费学员未选择，请选择"));
                }
                if (string.IsNullOrEmpty(_student) && string.IsNullOrEmpty(_organ))
                {
                    return Json(new Suc<string>("所属校园未选择，请选择"));
                }
                if (_type == 0)
                {
                    return Json(new Suc<string>("预缴类型未选择，请选择"));
                }
                if (string.IsNullOrEmpty(_amount))
                {
                    return Json(new Suc<string>("预缴金额未填写，请填写"));
                }
                // TryParse rejects text such as "abc", but it accepts "0", so a zero-amount record
                // can be created.
                if (!double.TryParse(_amount, out _amount_val))
                {
                    return Json(new Suc<string>("金额格式不对"));
                }
                // Negative input is rejected because each branch sets the sign itself: "set"
                // stores the amount as positive and "refund" negates it.
                if (_amount_val < 0)
                {
                    return Json(new Suc<string>("缴费金额不能小于零"));
                }
                if (string.IsNullOrEmpty(_purpose))
                {
                    return Json(new Suc<string>("预缴资金用途未选择，请选择 "));
                }
                // The student is matched inside the current _wkey, and the new record takes its
                // organ from this row rather than from the organ parameter.
                var row_stu = db.Student.Where(a => a.wkey == _wkey && a.id == _student).FirstOrDefault();
                if (row_stu == null)
                {
                    return Json(new Suc<string>("缴费学员无效，请重新选择"));
                }
                // Permission is checked against the student's own organ, using the editor right
                // and the session _sid.
                if (!PermissionOrgan(row_stu.organ, "School_Retainer_Editor",_sid))
                {
                    return Json(new Suc<string>("您暂无进行当前操作的权限"));
                }
                // These defaults mark the record as pending: verify refuses rows with ispay above
                // 0, and pager sorts ispay 0 rows first.
                var row = new Models.RetainerFee
                {
                    id = Models.MyContext.NewId(),
                    wkey = _wkey,
                    organ = row_stu.organ,
                    student = _student,
                    create = Wlniao.DateTools.GetUnix(),
                    paytime = 0,
                    ispay = 0,
                    payid = "",
                };
                row.type = _type;
                // The amount is rounded to two decimals before it is stored, so an input of
                // 12.3456 is saved as 12.35.
                row.amount = Math.Round(_amount_val,2);
                row.purpose = _purpose;
                row.remarks = _remarks;
                db.Add(row);
                // SaveChanges returns the number of rows written, so only a persisted insert
                // reports success; the reply carries the new record id as its third value.
                if(db.SaveChanges() > 0)
                {
                    Response.Cookies.Append("select_organ",row.organ);
                    return Json(new Suc<bool, string,string>(true, "提交成功，缴费记录已添加",row.id));
                }
                else
                {
                    return Json(new Suc<string>("提交失败，您的操作未保存"));
                }
            }
            // The refund branch follows "set", but with no type or purpose input, so purpose stays
            // unset and pager shows it as "-".
            if(method == "refund")
            {
                //开始执行录入
                string _organ = GetRequest("organ","");
                string _student = GetRequest("student","");
                string _amount = GetRequest("amount","");
                string _remarks = GetRequest("remarks","");
                double _amount_val = 0;
                if (string.IsNullOrEmpty(_student))
                {
                    return Json(new Suc<string>("退款学员未选择，请选择"));
                }
                if (string.IsNullOrEmpty(_student) && string.IsNullOrEmpty(_organ))
                {
                    return Json(new Suc<string>("所属校园未选择，请选择"));
                }
                if (string.IsNullOrEmpty(_amount))
                {
                    return Json(new Suc<string>("退款金额未填写，请填写"));
                }
                if (!double.TryParse(_amount, out _amount_val))
                {
                    return Json(new Suc<string>("金额格式不对"));
                }
                if (_amount_val < 0)
                {
                    return Json(new Suc<string>("退款金额不能小于零"));
                }
                var row_stu = db.Student.Where(a => a.wkey == _wkey && a.id == _student).FirstOrDefault();
                if (row_stu == null)
                {
                    return Json(new Suc<string>("退款学员无效，请重新选择"));
                }
                if (!PermissionOrgan(row_stu.organ, "School_Retainer_Editor",_sid))
                {
                    return Json(new Suc<string>("您暂无进行当前操作的权限"));
                }
                var row = new Models.RetainerFee
                {
                    id = Models.MyContext.NewId(),
                    wkey = _wkey,
                    organ = row_stu.organ,
                    student = _student,
                    create = Wlniao.DateTools.GetUnix(),
                    paytime = 0,
                    ispay = 0,
                    payid = "",
                };
                // Type 4 is fixed and the amount is stored as negative, so ledger sums subtract
                // it: a refund of 30.5 is saved as -30.5.
                row.type = 4;
                row.amount = Math.Round(0-_amount_val, 2);
                row.remarks = _remarks;
                db.Add(row);
                if(db.SaveChanges() > 0)
                {
                    Response.Cookies.Append("select_organ",row.organ);
                    return Json(new Suc<bool, string,string>(true, "提交成功，退款记录已添加",row.id));
                }
                else
                {
                    return Json(new Suc<string>("提交失败，您的操作未保存"));
                }
            }
            // Verify finds the record by id alone, and access is then decided by the permission
            // check on the record's organ.
            if(method == "verify")
            {
                string _id = GetRequest("id","");
                var row = db.RetainerFee.Where(a => a.id == _id).FirstOrDefault();
                if(row == null)
                {
                    return Json(new Suc<string>("要审核的记录无效"));
                }
                if(row.ispay > 0)
                {
                    return Json(new Suc<string>("此记录已审核，请勿重复操作"));
                }
                // Types 0, 1 and 2 are turned away here, so only other types, such as 4 from
                // refund, reach the paid-marking step below.
                if(row.type >= 0 && row.type < 3)
                {
                    return Json(new Suc<string>("此记录无须审核"));
                }
                if (!PermissionOrgan(row.organ, "School_Retainer_Verify",_sid))
                {
                    return Json(new Suc<string>("您暂无进行当前操作的权限"));
                }
                row.ispay = 1;
                //行记录充值之后的余额
                row.balance = Math.Round(db.RetainerFee.Where(a => a.student == row.student && a.ispay == 1 && a.id != row.id && a.wkey == row.wkey).Sum(a => a.amount) + row.amount , 2);
                row.paytime = Wlniao.DateTools.GetUnix();
                db.Update(row);
                if (db.SaveChanges() > 0)
                {
                    return Json(new Suc<bool, string>(true, "提交成功，记录已审核"));
                }
                else
                {
                    return Json(new Suc<string>("提交失败，记录已审核"));
                }
            }
            // The "pager" branch needs either a student or a school; with neither, it returns an
            // empty pager that carries only a message.
            if(method == "pager")
            {
                //iPager列表
                string _key = GetRequest("key","");
                string _type = GetRequest("type","");
                string _school = GetRequest("school","");
                string _student = GetRequest("student","");
                var pager = new Wlniao.Data.Pager<object>();
                pager.page = GetRequestInt("page");
                pager.size = GetRequestInt("rows");
                if(string.IsNullOrEmpty(_student) && string.IsNullOrEmpty(_school))
                {
                    pager.message = "请选择需要管理的校园";
                }else if (!PermissionOrgan(string.IsNullOrEmpty(_school) ? db.Student.Where(a => a.wkey == _wkey && a.id == _student).Select(a => a.organ).FirstOrDefault() : _school, "School_Retainer", _sid)){
                    return NoPermission(false);
                }else{
                    try
                    {
                        // The filter is built up with And. Without a student, only paid records or
                        // type 3 records are listed; with a student, every record of that student
                        // is listed, paid or not.
                        System.Linq.Expressions.Expression<System.Func<Models.RetainerFee, bool>> _express = c => c.wkey == _wkey;
                        if (string.IsNullOrEmpty(_student))
                        {
                            _express = _express.And(c => c.ispay == 1 || c.type == 3);
                        }else{
                            _express = _express.And(c => c.student == _student);
                        }
                        if (!string.IsNullOrEmpty(_school))
                        {
                            _express = _express.And(c => c.organ == _school);
                        }
                        if (!string.IsNullOrEmpty(_type))
                        {
                            _express = _express.And(c => c.type == System.Convert.ToInt32(_type));
                        }
                        if (!string.IsNullOrEmpty(_key))
                        {
                            _express = _express.And(c => c.remarks.Contains(_key));
                        }
                        pager.total = db.RetainerFee.Count(_express);
                        pager.rows = new List<object>();
                        // Pending records come first, then the newest paytime, then the newest
                        // create. The Skip treats pager.index as counting from 1, so page 1 skips
                        // no rows.
                        foreach (var row in db.RetainerFee.Where(_express).OrderBy(c => c.ispay).ThenByDescending(c => c.paytime).ThenByDescending(c=>c.create).Skip((pager.index - 1) * pager.size).Take(pager.size).ToList())
                        {
                            string type = "";
                            // The numeric type codes are mapped to display labels, and a code
                            // outside -1 to 4 is shown as an empty string.
                            if(row.type == -1){type = "余额";}
                            if(row.type == 0){type = "抵扣";}
                            if(row.type == 1){type = "预缴";}
                            if(row.type == 2){type = "定金";}
                            if(row.type == 3){type = "退费";}
                            if(row.type == 4){type = "提现";}
                            // The purpose code is resolved to its name through icommon, and an
                            // empty purpose is shown as "-".
                            string purpose = string.IsNullOrEmpty(row.purpose) ? "-" : Wlniao.i.Enum.GetName(icommon , row.purpose);
                            // The student name is fetched with its own query for each row, and the
                            // amount is shown with a sign: 25 becomes "+ 25.00", -30.5 becomes "-
                            // 30.50", and 0 falls into the second case as "- 0.00". Balance and
                            // paytime are blank for pending rows, because only verify fills them.
                            pager.rows.Add(new {
                                id = row.id,
                                stuname = db.Student.Where(a => a.wkey == row.wkey && a.id == row.student).Select(a=>a.name).FirstOrDefault(),
                                amount = row.amount > 0 ? ("+ " + row.amount.ToString("F2")) : ("- " + (0-row.amount).ToString("F2")),
                                balance = row.ispay == 0 ? "" : ("￥ " + row.balance.ToString("F2")),
                                type = type,
                                ispay = row.ispay,
                                payid = row.payid,
                                purpose = purpose,
                                remarks = row.remarks,
                                create = Wlniao.DateTools.FormatUnix(row.create, "yyyy年MM月dd日"),
                                paytime = row.ispay == 0 ? "" : Wlniao.DateTools.FormatUnix(row.paytime, "yyyy年MM月dd日"),
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // On failure, the message is logged and returned in pager.message together
                        // with any rows already added.
                        Loger.Error(ex.Message);
                        pager.message = ex.Message;
                    }
                }
                //返回分页内容Json字符串
                return Json(pager);
            }
            if(method == "total")
            {
                string _school = GetRequest("school","");
                // An empty school still goes through this check, and the reply text is then
                // prefixed with the whole-school label.
                if (!PermissionOrgan(_school, "School_Retainer", _sid))
                {
                    return NoPermission(false);
                }
                // Only paid records are summed, so pending "set" and "refund" rows do not affect
                // these totals.
                System.Linq.Expressions.Expression<Func<Models.RetainerFee, bool>> _express = c => c.wkey == _wkey && c.ispay == 1;
                if (!string.IsNullOrEmpty(_school))
                {
                    _express = _express.And(c => c.organ == _school);
                }
                double deductTotal = db.RetainerFee.Where(_express.And(a=>a.type==0)).Sum(a => a.amount);
                double rechargeTotal = db.RetainerFee.Where(_express.And(a=>a.type==-1 || a.type==1)).Sum(a => a.amount);
                double depositTotal = db.RetainerFee.Where(_express.And(a=>a.type==2)).Sum(a => a.amount);
                double refundRechargeTotal = db.RetainerFee.Where(_express.And(a=>a.type==3)).Sum(a => a.amount);
                double refundTotal = db.RetainerFee.Where(_express.And(a=>a.type==4)).Sum(a => a.amount);
                // The overall total adds up every paid type, negatives included, so it is the net
                // balance. For example, a deposit of 200, a recharge of 500 and a withdrawal of
                // -100 give 600.
                double money = db.RetainerFee.Where(_express).Sum(a => a.amount);
                return Json(new Suc<bool, string>(true, (string.IsNullOrEmpty(_school) ? "全校" : "") + "定金￥" + (depositTotal.ToString("F2")) 
                                                                                                        + "，充值￥" + (rechargeTotal.ToString("F2"))
                                                                                                        + "，退费充值￥" + (refundRechargeTotal.ToString("F2"))
                                                                                                        + "，抵扣￥" + (deductTotal.ToString("F2"))
                                                                                                        + "，退款￥" + (refundTotal.ToString("F2"))
                                                                                                        + "，总余额￥" + (money.ToString("F2"))));
            }
            if(method == "del")
            {
                string _id = GetRequest("id","");
                var row = db.RetainerFee.Where(a => a.id == _id).FirstOrDefault();
                if(row == null)
                {
                    return Json(new Suc<string>("要删除的记录无效"));
                }
                // Paid records can never be deleted here; the message differs for types 1 and 2
                // and for all other types.
                if(row.ispay > 0)
                {
                    if(row.type > 0 && row.type < 3){
                        return Json(new Suc<string>("禁止删除已缴费的记录"));
                    }else{
                        return Json(new Suc<string>("禁止删除此的记录"));
                    }
                }
                if (!PermissionOrgan(row.organ, "School_Retainer_Delete",_sid))
                {
                    return Json(new Suc<string>("您暂无进行当前操作的权限"));
                }
                // A Pay row that points back to this record through from "retainer" and fromid is
                // removed together with it.
                var pay = db.Pay.Where(a => a.wkey == _wkey && a.from == "retainer" && a.fromid == row.id).FirstOrDefault();
                if(pay != null)
                {
                    //删除关联的缴费记录
                    pay.PayCheck(icommon);
                    if(pay.paytime > 0)
                    {
                        return Json(new Suc<string>("禁止删除已缴费的记录"));
                    }
                    // The Pay row and the ledger row are removed in the same SaveChanges call.
                    db.Remove(pay);
                }
                db.Remove(row);
                if(db.SaveChanges() > 0)
                {
                    return Json(new Suc<bool, string>(true, "提交成功，记录已删除"));
                }
                else
                {
                    return Json(new Suc<string>("提交失败，记录未删除"));
                }
            }
            // Fallback view: a valid student parameter fixes the organ and the student fields, and
            // otherwise the organ comes from the request.
            if(PermissionOrgan("organs", "School_Retainer",""))
            {
                string _student = GetRequest("student","");
                var row_stu = db.Student.Where(a => a.wkey == _wkey && a.id == _student).FirstOrDefault();
                ViewBag.Organ = row_stu == null ? GetRequest("organ","") : row_stu.organ.ToString();
                ViewBag.Student = row_stu == null ? "" : _student;
                ViewBag.StudentName = row_stu == null ? "" : row_stu.name.ToString();
                // A student with id 007 is shown as the name followed by ":007", and an empty
                // studentid leaves just the name.
                ViewBag.StudentShow = row_stu == null ? "" : row_stu.name.ToString()
                    + (row_stu.studentid == null || string.IsNullOrEmpty(row_stu.studentid) ? "" : (":" + row_stu.studentid));
                return View("~/Views/charge/retainer.cshtml");
            }
            return NoPermission(false);
        }
    }
}
