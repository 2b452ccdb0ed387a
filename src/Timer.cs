/*
 * Keeps local orders and refunds in step with a marketplace's local-service order API, both by
 * reacting to pushed messages and by polling. Start loads lookup data, subscribes OnMessage to the
 * message client and runs a background loop. The loop retries cached paid orders through
 * PaidToPaid, gathers refunds through GetRefunds into background job batches, pushes worker
 * schedules and recreates missed orders through CreateLostTaolifeOrder. Each pushed message is
 * parsed into a TaolifeOrder and handed to OrderProcess, which switches on its action type to
 * store new orders, build, settle and accept paid service orders, or cancel them, each attempt
 * inside one unit-of-work transaction. Start(List<CityPrice>) instead pushes city, area, price,
 * worker and schedule data once per city. Static lists shared by the message handler and the loop
 * hold paid orders awaiting recovery and orders already alerted by email.
 */
using Ninject;
using Ninject.Parameters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Top.Api.Request;
using Top.Api.Response;
using Top.Api.Util;
using WebApiCommon.Jobs;
using System.Data.Entity;
using WebApiCommon;
using BELVADEX.Caller.Data;
using BELVADEX.Caller.Data.Query;

using DomainModel.Aggregate;
using DomainModel.Aggregate.ActivityAggregate;
using DomainModel.Aggregate.AuditAggregate;
using DomainModel.Aggregate.OperatingRecordAggregate;
using DomainModel.Aggregate.OrderAggregate;
using DomainModel.Aggregate.PaymentsAggregate;
using DomainModel.Aggregate.Taolife;
using DomainModel.Common;
using DomainModel.Contract;
using DomainModel.Enum;
using DomainModel.Factory;
using DomainModel.Repository;
using DomainModel.Service;
using DomainModel.Service.AuditService;
using DomainModel.Service.Client;
using DomainModel.Service.PaymentService;
using DomainModel.Service.ServiceConfiguration;
using Top.Tmc;
using BELVADEX.Caller.DI;
using BELVADEX.Caller.Framework;
using BELVADEX.Caller.Framework.Jobs;
using BELVADEX.Caller.Framework.Utils;
using FastJSON;
using Top.Api.Domain;
using ProcessorEllevelSync;

namespace ProcessorTaolifeSync
{
    /// <summary>
    /// One instance holds the message client, the API environment, the two refund batches and the
    /// two duty users, while the static lists near the end are shared by all instances. Messages
    /// reach OnMessage only after one of the Start overloads has subscribed it, and Stop undoes
    /// that subscription and ends the polling loop.
    /// </summary>
    public class Timer
    {
        /// <summary>
        /// Set to true only by Stop. The loop started by Start checks it once per pass, so after
        /// Stop the loop ends once the pass in progress and its one-second sleep are over.
        /// </summary>
        private bool exitFlag = false;
        // 变量
        private TmcClient client = new TmcClient("<tmc-app-key>", "<tmc-app-secret>", "default");
        /// <summary>
        /// Used by RefreshOrderStatus to turn the remote status read from the order info response
        /// into a local action type. For example, a remote 22 becomes 3 and a remote 31 becomes 2.
        /// Any remote status that is not one of the four keys makes RefreshOrderStatus throw.
        /// </summary>
        public readonly Dictionary<Int64, Int64> StatusDict = new Dictionary<long, long> { { 31,2}, {22,3},{32,4},{33,5 } };

        /// <summary>
        /// IsOrderRefunded scans every received refund page by page until the order's Tid is found.
        /// It returns false only after the last page. An API error throws with the marketplace's
        /// message.
        /// </summary>
        public bool IsOrderRefunded(long orderId)
        {
            // Pages are numbered from 1. With a page size of 100, a seller with 250 received
            // refunds needs at most three requests before false is returned.
            long pageNo = 1;
            while (true)
            {
                // A new request is built on each pass, so only PageNo differs between pages. No
                // status or date filter is set, so the scan covers received refunds of any status.
                RefundsReceiveGetRequest query = new RefundsReceiveGetRequest();
                query.Fields = "refund_id, tid, title, buyer_nick, seller_nick, total_fee, status, created, refund_fee, oid, good_status, company_name, sid, payment, reason, desc, has_good_return, modified, order_status,refund_phase";
                // Paging is driven by HasNext in the response rather than by a total count, which
                // is why UseHasNext is set.
                query.UseHasNext = true;
                query.PageSize = 100;
                query.PageNo = pageNo;
                RefundsReceiveGetResponse queryresponse = env.Client.Execute(query, Env.SessionKey);
                if (!queryresponse.IsError)
                {
                    foreach (var refund in queryresponse.Refunds)
                    {
                        // Tid is compared with the id passed in, so the first refund found for the
                        // order, whatever its status, returns true at once and the remaining pages
                        // are not read.
                        if (refund.Tid == orderId)
                        {
                            return true;
                        }
                    }
                    if (queryresponse.HasNext)
                    {
                        pageNo++;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    // An error on any page aborts the whole scan with the remote message. Refunds
                    // already seen on earlier pages are not used to give an answer.
                    throw new Exception(queryresponse.ErrMsg);
                }
            }
        }

        /// <summary>
        /// 输出所有正在进行的退款单
        /// </summary>
        public void OutputAllAlivedRefunds()
        {
            // Writes today's refund report. For each of three statuses it pages through all
            // received refunds and logs those whose service order was created today, except the
            // order codes listed in this array. The array is searched with a linear Contains for
            // each matching refund.
            long[] ignores =
            {
                2573252592277644L, 3172502295870955L, 2573769176687825L, 3172586099513279L,
                3170668280971252L, 3173228918442869L, 3170525288968356L, 3081487211666919L,
                2572873191447644L, 3080904601152508L, 3080884200333609L, 3081444811326000L,
                3172107894041262L, 2572459763855442L, 3173575506730955L, 3170259689920955L,
                3172890901309867L, 3172873119986389L
            };
            // Resolved once, without a shared unit of work, and used here only for reads.
            IServiceOrderRepository serviceRepository = Ioc.Kernel.Get<IServiceOrderRepository>();
            // Maps each queried status to the text written to the report. It is indexed with
            // refund.Status, so a refund returned with a status that is not one of these three
            // keys would throw KeyNotFoundException and end the report.
            Dictionary<string,string> statuss = new Dictionary<string, string>{
                { "WAIT_SELLER_AGREE", "等待卖家同意退款" },
                { "CLOSED", "退款已经关闭" },
                { "SUCCESS", "退款完成" }
            };
            // Each status is queried separately and in this order. All of its pages are read
            // before the next status starts.
            String[] Statuss = { "WAIT_SELLER_AGREE", "CLOSED", "SUCCESS"};
            // Reports go to a log folder under the application base directory, which is created on
            // first use.
            var logPath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "log");
            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);

            }
            StreamWriter sw;
            // There is one file per day, named from today's date in yyyyMMdd form. A second run on
            // the same day appends to the same file instead of replacing it.
            String logFile = Path.Combine(logPath, DateTime.Today.ToString("yyyyMMdd") + ".txt");
            if (!File.Exists(logFile))
            {
                //创建log文件 
                sw = File.CreateText(logFile);
            }
            else
            {
                //追加log内容 
                sw = File.AppendText(logFile);
            }
            // The writer is closed in finally. An API error that throws mid-report therefore still
            // leaves the start marker, and any lines already written, in the file, but no end
            // marker.
            try
            {
                sw.WriteLine("========开始========");
                foreach (String st in Statuss)
                {
                    long pageNo = 1;
                    bool isOver = false;
                    var client = env.Client;
                    while (!isOver)
                    {
                        RefundsReceiveGetRequest query = new RefundsReceiveGetRequest();
                        query.Fields = "refund_id, tid, title, buyer_nick, seller_nick, total_fee, status, created, refund_fee, oid, good_status, company_name, sid, payment, reason, desc, has_good_return, modified, order_status,refund_phase";
                        query.Status = st;
                        query.UseHasNext = true;
                        query.PageSize = 100;
                        query.PageNo = pageNo;
                        RefundsReceiveGetResponse queryresponse = client.Execute(query, Env.SessionKey);
                        if (!queryresponse.IsError)
                        {
                            foreach (var refund in queryresponse.Refunds)
                            {
                                // Each refund costs one repository lookup, matching the refund's
                                // Tid as a string against the order code.
                                var order = serviceRepository.First(r => r.OrderCode == refund.Tid.ToString());
                                if (order != null)
                                {
                                    // Only orders whose CreateTime falls on today's date are
                                    // reported, so refunds against older orders are skipped
                                    // whatever their status.
                                    if (order.CreateTime.Date == DateTime.Today)
                                    {
                                        // long.Parse needs a numeric order code. That holds here,
                                        // because the order was found by the refund's numeric Tid
                                        // turned into text.
                                        if (!ignores.Contains(long.Parse(order.OrderCode)))
                                        {
                                            sw.WriteLine(string.Format("退款申请：订单编号：{0} - 退款状态：{1} - 服务时间：{2} - 下单时间：{3}",
                                            refund.Tid,statuss[refund.Status],
                                            order.ServiceStartAt,order.CreateTime));
                                        }
                                    
                                    }
                                }
                            }
                            if (queryresponse.HasNext)
                            {
                                pageNo++;
                            }
                            else
                            {
                                isOver = true;
                            }
                        }
                        else
                        {
                            throw new Exception(queryresponse.ErrMsg);
                        }
                    }
                }
                sw.WriteLine("========完成========");
            }
            finally
            {
                sw.Close();
            }
        }
        // 是否成功更改了淘宝的订单状态
        public bool IsChangeTaolifeStatusError(long status,long orderId,object attribute)
        {
            // Collects the remote error text, or the exception message and stack trace. It stays
            // empty on full success and becomes the FailReason of the log row written below.
            string failReason = string.Empty;
            // rsp stays null when an exception comes before Execute returns, and that counts as
            // an error.
            LocalOrderSellerresponseResponse rsp = null;
            try
            {
                var request = new LocalOrderSellerresponseRequest();
                // status is sent as the new action type, and the same value, cast to int, is
                // written to the local record when the call succeeds.
                request.OrderActionType = status;
                request.TaobaoOrderId = orderId;
                // The modification time sent is the local clock formatted as yyyy-MM-dd HH:mm:ss.
                request.OrderStatusModifiedTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // When attribute is given, FastJSON serializes it with global types and extensions
                // turned off, so the payload carries no FastJSON type markers. A null attribute
                // leaves AttributeParams unset.
                if (attribute != null)
                    request.AttributeParams = FastJSON.JSON.ToJSON(attribute, new JSONParameters
                    {
                        UsingGlobalTypes = false,
                        UseExtensions = false
                    });
                rsp = env.Client.Execute(request, Env.SessionKey);
                WebApiCommon.LoggerHelper.Info(rsp.IsError ? $"订单{orderId}状态切换失败，原因：{rsp.Body}" : $"订单{orderId}状态切换成功");
                // On an error response, the error message and the raw body are both kept for the
                // log row.
                if (rsp.IsError) failReason += rsp.ErrMsg + " boday:" + rsp.Body;
                else
                {
                    // 更改数据库状态
                    var iTaolifeOrderRepository = Ioc.Kernel.Get<ITaolifeOrderRepository>();
                    // The local order is looked up by marketplace id only after a successful
                    // remote change. If no local row exists, the resulting exception is caught
                    // below and recorded, but the return value still depends only on rsp.
                    var exTaolifeOrder = iTaolifeOrderRepository.First(r => r.taobao_order_id == orderId);
                    exTaolifeOrder.order_action_type = (int)status;
                    exTaolifeOrder.order_status_modified_time = DateTime.Now;
                    iTaolifeOrderRepository.Save(exTaolifeOrder);
                }
            }
            catch (Exception ex)
            {
                WebApiCommon.LoggerHelper.Error(ex.Message, ex);
                failReason += ex.Message + ex.StackTrace;
            }
            // A log row is added on every call, success included. On success FailReason is empty,
            // so the table also holds successful status changes with their status, order id and
            // attribute text.
            ITaolifeExceptionLogRepository taolifeExceptionLogRepository = Ioc.Kernel.Get<ITaolifeExceptionLogRepository>();
            TaolifeExceptionLog taolifeExceptionLog = new TaolifeExceptionLog
            {
                Content = $"status:{status},orderId:{orderId},attribute:{attribute?.ToString()}",
                FailReason = failReason,
                TaoOrderId = orderId,
                Topic = "IsChangeTaolifeStatusError",
                ActionType = (int)status,
                LogUpdateTime = DateTime.Now
            };
            taolifeExceptionLogRepository.Add(taolifeExceptionLog);
            // A true result means failure. The local save failing on its own does not change the
            // result.
            return rsp == null || rsp.IsError;
        }

        // 去淘宝接口刷新订单状态
        public bool RefreshOrderStatus(long orderId, out long prevStatus, out long newStatus)
        {
            // Reads the current order from the API by its main order id.
            var request = new LocalOrderInfoRequest()
            {
                MainOrderId = orderId
            };
            var ret = env.Client.Execute(request, Env.SessionKey);
            if (ret.IsError) {
                // An API error throws a bare Exception with no message, so callers get no remote
                // error text.
                throw new Exception();
            }

            var iTaolifeOrderRepository = Ioc.Kernel.Get<ITaolifeOrderRepository>();
            // The local record must exist. Its stored action type becomes prevStatus before
            // anything is changed.
            var exTaolifeOrder = iTaolifeOrderRepository.First(r => r.taobao_order_id == orderId);

            prevStatus = exTaolifeOrder.order_action_type;
            // The Model payload is parsed into a dynamic object and its status field is cast to
            // long. For example, a status of 31 maps through StatusDict to 2.
            dynamic dyn = FastJSON.JSON.ToObject<dynamic>(ret.Model);
            // 查询淘宝本地生活状态
            var localOrderStatus = (long)dyn["status"];
            if (StatusDict.ContainsKey(localOrderStatus))
            {
                newStatus = StatusDict[localOrderStatus];
            }
            else
            {
                throw new Exception();
            }
            //状态不同则更新一次数据库
            if (prevStatus != newStatus)
            {
                // A save is made only when the mapped status differs. For example, prev 3 and new
                // 3 leaves the row untouched. The status modification time is not changed by this
                // method.
                exTaolifeOrder.order_action_type = (int)newStatus;
                iTaolifeOrderRepository.Save(exTaolifeOrder);
            }
            // The result is true whenever the method returns normally. Every failure surfaces as
            // an exception instead.
            return true;
        }

        /// <summary>
        /// Returns the raw response without checking IsError, so callers must test it themselves.
        /// </summary>
        public LocalOrderInfoResponse QueryOrderInfo(long orderId)
        {
            var request = new LocalOrderInfoRequest()
            {
                MainOrderId = orderId
            };
            var ret = env.Client.Execute(request, Env.SessionKey);
            return ret;
        }

        /// <summary>
        /// Feeds a JSON string through OnMessage as if it had been pushed, with the topic text
        /// "Topic" and a null sender. The call therefore also stores the message log row and sleeps
        /// for action types 2, 7, 8, 10 and 11 before processing.
        /// </summary>
        public void SimulateOnMessageEvent(String jsonStr) {
            OnMessage(null, new MessageArgs(new Message() { Topic = "Topic", Content = jsonStr }, null));
        }
        // 获取退款
        internal void GetRefunds(string status= "WAIT_SELLER_AGREE") {
            // Refunds are paged recursively, and the collected jobs are then enqueued as one batch
            // per kind. A batch is enqueued when it holds at least one entry.
            GetRefunds(1,status);
            // Once a batch is enqueued, its list is cleared, so the next call to GetRefunds
            // collects from an empty batch.
            if (_closedRefund.Count() > 0)
            {
                HangfireBackgroundJobManager.Instance.Enqueue<TaolifeCloseRefundJob, TaolifeCloseRefundJobListArgs>(new TaolifeCloseRefundJobListArgs
                {
                    ClosedRefundList = _closedRefund
                });
                _closedRefund.Clear();
            }
            if (_refund.Count() > 0)
            {
                HangfireBackgroundJobManager.Instance.Enqueue<TaolifeRefundJob, TaolifeRefundJobListArgs>(new TaolifeRefundJobListArgs
                {
                    RefundList = _refund
                });
                _refund.Clear();
            }
        }
        /// <summary>
        /// Fetches one page of refunds in the given status that were modified during the last 24
        /// hours, and processes each refund in its own transaction. It then recurses for the next
        /// page, so the recursion depth equals the page count; for example, 350 refunds give four
        /// nested calls.
        /// </summary>
        private void GetRefunds(long pageNo,string status)
        {
            RefundsReceiveGetRequest req = new RefundsReceiveGetRequest();
            req.Fields = "refund_id, tid, title, buyer_nick, seller_nick, total_fee, status, created, refund_fee, oid, good_status, company_name, sid, payment, reason, desc, has_good_return, modified, order_status,refund_phase";
            // The window rolls: StartModified is one day before now and EndModified is now. A
            // refund not modified for over a day is not picked up again by this poll.
            req.StartModified = DateTime.Now .AddDays(-1) ;
            req.EndModified = DateTime.Now;
            req.Status = status;
            req.UseHasNext = true;
            req.PageSize = 100;
            req.PageNo = pageNo;
            var client = env.Client;
            RefundsReceiveGetResponse rsp = client.Execute(req, Env.SessionKey);
            // An API error on any page logs the code and message and stops paging. Entries
            // collected from earlier pages stay in the batches and are still enqueued by the
            // public overload.
            if (rsp.IsError)
            {
                WebApiCommon.LoggerHelper.Error(rsp.ErrCode + ":" + rsp.ErrMsg, null);
                return;
            }
            foreach (var refund in rsp.Refunds) {

                // A fresh unit of work per refund keeps one refund's failure from rolling back the
                // others.
                var iUnitOfWork = Ioc.Kernel.Get<IUnitOfWork>();
                using (var transaction = iUnitOfWork.BeginTransaction())
                {
                    // Ninject's ConstructorArgument passes this unit of work into each component
                    // resolved below, so their writes share the transaction begun above. The final
                    // true lets the argument reach nested dependencies as well.
                    var unitOfWork = new ConstructorArgument("unitOfWork", iUnitOfWork, true);
                    var serviceOrderRepository = Ioc.Kernel.Get<IServiceOrderRepository>(unitOfWork);
                    var refundsOrderRepository = Ioc.Kernel.Get<ITaolifeRefundOrdersRepository>(unitOfWork);

                    var orderRefundApplilcationFormsProcessor = Ioc.Kernel.Get<OrderRefundApplilcationFormsProcessor>(unitOfWork);
                    var orderRefundApplilcationFormsRepository = Ioc.Kernel.Get<IOrderRefundApplilcationFormsRepository>(unitOfWork);
                    try
                    {
                        WebApiCommon.LoggerHelper.Info("ProcessorTaolifeSync GetRefunds Tid:" + refund.Tid.ToString() +
                                                       ";RefundId:" + refund.RefundId.ToString() + "，正在执行.....");
                        // The service order is matched by the refund's Tid as order code and
                        // loaded with its payment record and refunds.
                        var order = serviceOrderRepository.First(r => r.OrderCode == refund.Tid.ToString(),
                            r => r.PaymentRecord, r => r.Refunds);

                        // A refund for an order that is not known here is skipped. continue leaves
                        // the using block without a commit, and nothing has been written at that
                        // point.
                        if (order == null)
                        {
                            WebApiCommon.LoggerHelper.Info("ProcessorTaolifeSync GetRefunds Tid:" + refund.Tid.ToString() +
                                                           "，BaseOrder 不存在");
                            continue;
                        }

                        // The Refunds collection is replaced by a direct query of application
                        // forms for this order id, so the checks below see the stored forms.
                        order.Refunds = orderRefundApplilcationFormsRepository.Find(x => x.Order.Id == order.Id)
                            .ToList();

                        // An existing marketplace refund row must match both Tid and RefundId, so
                        // a second refund on the same order is treated as new.
                        var existTaolifeRefundOrder = refundsOrderRepository.First(r => r.Tid == refund.Tid && refund.RefundId == r.RefundId);
                        // Only a waiting refund that is already stored and has an application form
                        // in Audit status takes this branch. Every other case falls through, to
                        // store or update the row and queue a job.
                        if (status == "WAIT_SELLER_AGREE") {
                            if (existTaolifeRefundOrder != null && order.Refunds != null &&
                                order.Refunds.Any(o => o.ApplicationFormsStatus == ApplicationFormsStatusEnum.Audit))
                            {
                                
                                // RefundFee is compared as stored text. For example, "100.00"
                                // against "80.00" differs, so the row takes the new fee and every
                                // application form of the order gets it, parsed as decimal.
                                if (existTaolifeRefundOrder.RefundFee != refund.RefundFee)
                                {
                                    var oldvalue = existTaolifeRefundOrder.RefundFee;
                                    existTaolifeRefundOrder.RefundFee = refund.RefundFee;
                                    refundsOrderRepository.Save(existTaolifeRefundOrder);

                                    foreach (var item in order.Refunds)
                                    {
                                        orderRefundApplilcationFormsProcessor.ChangeRefundFee(item,decimal.Parse(refund.RefundFee));
                                    }

                                    WebApiCommon.LoggerHelper.Info("ProcessorTaolifeSync GetRefunds Tid:" + refund.Tid.ToString() +
                                               "，客户修改了退款申请金额，旧的退款金额："+ oldvalue+ "，新的退款金额："+ refund.RefundFee);
                                    // A changed fee commits the updated row and forms, and skips
                                    // queuing, so no new refund job is created for it.
                                    transaction.Commit();
                                    continue;
                                } else {
                                    WebApiCommon.LoggerHelper.Info("ProcessorTaolifeSync GetRefunds Tid:" + refund.Tid.ToString() +
                                               "，TaolifeRefundOrder和OrderRefundApplilcationForm 都已存在");
                                    // An unchanged fee needs no work. The transaction is left
                                    // without a commit, since nothing was written.
                                    continue;
                                }
                            } 
                        }
                        
                        // 存储退款单
                        if (existTaolifeRefundOrder == null)
                            refundsOrderRepository.Add(ConvertTo(refund));
                        else
                        {
                            // For an existing row, only Status is refreshed. Other fields, such as
                            // RefundFee, are not copied over on this path.
                            existTaolifeRefundOrder.Status = status;
                            refundsOrderRepository.Save(existTaolifeRefundOrder);
                        }
                        
                        // The job entry is queued before the commit. A fee that fails
                        // decimal.Parse inside AddTaskList throws into the catch below and rolls
                        // this refund back.
                        AddTaskList(status, refund);
                        transaction.Commit();
                        WebApiCommon.LoggerHelper.Info("ProcessorTaolifeSync GetRefunds Tid:" + refund.Tid.ToString() +
                                                       ";RefundId:" + refund.RefundId.ToString() + "，执行完成");
                    }
                    catch (Exception ex)
                    {
                        // A failure rolls back this refund only, and the loop moves on to the next
                        // one on the page.
                        transaction.RollBack();
                        WebApiCommon.LoggerHelper.Error(
                            $"获取淘宝{(status == "CLOSED" ? "关闭退款申请" : "退款申请")}失败！RefundTid：{refund.Tid}", ex);
                    }
                }
                
            }
            if (rsp.HasNext)
            {
                GetRefunds(pageNo + 1, status);
            }
        }
        /// <summary>
        /// Routes a refund into the closed batch when status is CLOSED and into the other batch for
        /// any other status. It skips an entry that is already present with the same order code,
        /// refund id and fee.
        /// </summary>
        private void AddTaskList(string status, Refund refund) {
            if (status == "CLOSED")
            {
                // The duplicate test includes the fee. A refund seen twice at fees 100 and 80
                // yields two entries, while seeing it twice at 100 yields one. decimal.Parse
                // throws on a fee that is not a number.
                if (_closedRefund.Count(x => x.OrderCode == refund.Tid.ToString()
                                             && x.RefundId == refund.RefundId
                                             && (x.RefundFee == decimal.Parse(refund.RefundFee))) ==
                    0)
                {
                    WebApiCommon.LoggerHelper.Monitor($"关闭退款申请：{refund.RefundId} - {refund.Tid} - {refund.Status}");
                    TaolifeCloseRefundJobArgs closedata = new TaolifeCloseRefundJobArgs
                    {
                        RefundId = refund.RefundId,
                        OrderCode = refund.Tid.ToString(),
                        RefundFee = decimal.Parse(refund.RefundFee)
                    };
                    _closedRefund.Add(closedata);
                }
                
            }
            else
            {
                if (_refund.Count(x => x.OrderCode == refund.Tid.ToString()
                                       && x.RefundId == refund.RefundId
                                       && (x.RefundFee == decimal.Parse(refund.RefundFee))) ==
                    0)
                {
                    WebApiCommon.LoggerHelper.Monitor($"退款申请：{refund.RefundId} - {refund.Tid.ToString()} - {refund.Status}");
                    TaolifeRefundJobArgs refunddata = new TaolifeRefundJobArgs
                    {
                        RefundId = refund.RefundId,
                        OrderCode = refund.Tid.ToString(),
                        RefundFee = decimal.Parse(refund.RefundFee)
                    };
                    _refund.Add(refunddata);
                }
            }
        }
        /// <summary>
        /// Copies the API refund into a new entity, field by field. CompleteTime always starts as
        /// null.
        /// </summary>
        internal TaolifeRefundOrder ConvertTo(Refund refund, TaolifeRefundOrder src = null)
        {
            var model = new TaolifeRefundOrder
            {
                Address = refund.Address,
                AdvanceStatus = refund.AdvanceStatus,
                AlipayNo = refund.AlipayNo,
                BuyerNick = refund.BuyerNick,
                Attribute = refund.Attribute,
                CompanyName = refund.CompanyName,
                Created = refund.Created,
                CsStatus = refund.CsStatus,
                Desc = refund.Desc,
                GoodReturnTime = refund.GoodReturnTime,
                GoodStatus = refund.GoodStatus,
                HasGoodReturn = refund.HasGoodReturn,
                Modified = refund.Modified,
                Num = refund.Num,
                Oid = refund.Oid,
                OperationContraint = refund.OperationContraint,
                OrderStatus = refund.OrderStatus,
                OuterId = refund.OuterId,
                Price = refund.Price,
                Payment = refund.Payment,
                RefundId = refund.RefundId,
                Reason = refund.Reason,
                RefundFee = refund.RefundFee,
                RefundPhase = refund.RefundPhase,
                CompleteTime = null,
                RefundRemindTimeout = new TaolifeRefundRemindTimeout
                {
                    ExistTimeout = refund.RefundRemindTimeout?.ExistTimeout,
                    RemindType = refund.RefundRemindTimeout?.RemindType,
                    Timeout = refund.RefundRemindTimeout?.Timeout
                },
                RefundVersion = refund.RefundVersion,
                Status = refund.Status,
                SellerNick = refund.SellerNick,
                ShippingType = refund.ShippingType,
                Sid = refund.Sid,
                Sku = refund.Sku,
                SkuInfo = refund.SkuInfo,
                SplitSellerFee = refund.SplitSellerFee,
                SplitTaobaoFee = refund.SplitTaobaoFee,
                Title = refund.Title,
                Tid = refund.Tid,
                TotalFee = refund.TotalFee
            };
            // src only lends its Id, so passing an existing row makes the new object carry that
            // key while all other values come from refund. The nested timeout object is created
            // even when refund has none, with its three fields null.
            if (src != null) model.Id = src.Id;
            return model;
        }
        /// <summary>
        /// Handler attached to the message client by both Start overloads. Any exception inside the
        /// try is caught and only its stack trace is logged, so a malformed message does not reach
        /// the client.
        /// </summary>
        private void OnMessage(object s, MessageArgs e)
        {
            var iTaolifeExceptionLogRepository = Ioc.Kernel.Get<ITaolifeExceptionLogRepository>();
            try
            {
                WebApiCommon.LoggerHelper.Monitor("=== 收到消息 开始 ===");
                WebApiCommon.LoggerHelper.Monitor(e.Message.Topic);
                WebApiCommon.LoggerHelper.Monitor(e.Message.Content);
                WebApiCommon.LoggerHelper.Monitor("=== 收到消息 结束 ===");
                // Unwraps JSON that is nested as strings. All backslashes are removed, then a
                // quote before { or after } is dropped; for {"p":"{\"a\":1}"} this gives
                // {"p":{"a":1}}. A backslash inside an ordinary text value is removed as well.
                var jsonStr = e.Message.Content.Replace("\\", "").Replace("\"{", "{").Replace("}\"", "}");
                var order = FastJSON.JSON.ToObject<TaolifeOrder>(jsonStr);
                // A log row with the raw content is stored for every message that parses, before
                // any sleep or processing.
                TaolifeExceptionLog taolifeExceptionLog = new TaolifeExceptionLog {
                    Content = e.Message.Content, TaoOrderId = order.taobao_order_id,
                    Topic = e.Message.Topic, ActionType=order.order_action_type, LogUpdateTime = DateTime.Now
                };
                iTaolifeExceptionLogRepository.Add(taolifeExceptionLog);
                //回写过程防止系统抖动 避免还未来得及改写订单状态造成的 【该预约单已经被回收或则状态不支持当前操作】大量问题
                if (order.order_action_type == 7 || order.order_action_type == 8 || order.order_action_type == 10 || order.order_action_type ==11) Thread.Sleep(130 * 1000);
                else if(order.order_action_type == 2)
                {
                    Thread.Sleep(30*1000);
                }
                // OrderProcess runs after the wait on the same handler thread. Messages of action
                // types 7, 8, 10 and 11 hold that thread for 130 seconds and type 2 for 30
                // seconds; other types run at once.
                OrderProcess(order);
            }
            catch (Exception ex)
            {
                WebApiCommon.LoggerHelper.Error(ex.StackTrace, null);
            }
        }

        /// <summary>
        /// Applies one order event in a retry loop of up to 11 attempts. failedTimes is raised
        /// before each attempt, and the loop repeats while it is at most 10 and the attempt failed.
        /// Each attempt first updates the stored record outside the transaction, then opens a
        /// transaction for the switch on action type. A pay attempt that builds a service order and
        /// reaches commit leaves subOrder set for the SMS and pop-up after the loop.
        /// </summary>
        private void OrderProcess(TaolifeOrder order)
        {

            int failedTimes = 0;
            bool hasError = false;
            ServiceOrder subOrder = null;
            var iTaolifeExceptionLogRepository = Ioc.Kernel.Get<ITaolifeExceptionLogRepository>();
            do
            {
                failedTimes++;
                hasError = false;
                //更新order信息
                if (order != null)
                {
                    #region 防止重复单
                    // A pay event for an order that already has a service order returns at once,
                    // before any update or retry. The same test is repeated inside the pay case
                    // after the record is read.
                    if (order.order_action_type == 2 && Ioc.Kernel.Get<IServiceOrderRepository>().Count(s=>s.OrderCode == order.taobao_order_id.ToString())>0)
                    {
                        LoggerHelper.Monitor("==系统中已经存在此订单！OrderCode：" + order.taobao_order_id);
                        return;
                    }

                    #endregion
                    try
                    {
                        // This update runs outside the transaction below, so it persists even if
                        // the attempt later rolls back. A failure here is logged and recorded, and
                        // the attempt continues.
                        var iTaolifeOrderRepository = Ioc.Kernel.Get<ITaolifeOrderRepository>();
                        var exTaolifeOrder = iTaolifeOrderRepository.First(r => r.taobao_order_id == order.taobao_order_id);
                        if (exTaolifeOrder != null)
                        {
                            exTaolifeOrder.order_action_type = order.order_action_type;
                            exTaolifeOrder.order_status_modified_time = order.order_status_modified_time;
                            iTaolifeOrderRepository.Save(exTaolifeOrder);
                        }
                    }                    
                    catch(Exception e)
                    {
                        LoggerHelper.Error($"订单信息更新失败 - {order.taobao_order_id}",e);
                        TaolifeExceptionLog taolifeExceptionLog = new TaolifeExceptionLog
                        {
                            FailReason = e.ToString(),
                            FailStep="订单信息更新",
                            TaoOrderId = order.taobao_order_id,
                            Topic="订单信息更新",
                            ActionType = order.order_action_type,
                            LogUpdateTime = DateTime.Now
                        };
                        iTaolifeExceptionLogRepository.Add(taolifeExceptionLog);
                    }
                }

                // Records whether the pay case has already committed. It stops the commit after
                // the switch from running a second time and keeps a later failure from clearing
                // subOrder.
                bool committed = false;
                var unitOfWork = Ioc.Kernel.Get<IUnitOfWork>();
                using (var transaction = unitOfWork.BeginTransaction())
                {
                    // Every repository and processor resolved with this argument joins the
                    // transaction just begun.
                    var unitOfWorkArg = new ConstructorArgument("unitOfWork", unitOfWork, true);
                    try
                    {
                        var clientRepository = Ioc.Kernel.Get<IClientRepository>(unitOfWorkArg);
                        // The platform client, found by a fixed phone number, is the owner when
                        // the buyer's phone matches no client. It is also the fallback client in
                        // cancel events.
                        DomainModel.Aggregate.Client platformClient = clientRepository.First(r => r.PhoneNumber == "4000000000");
                        var agentRepository = Ioc.Kernel.Get<IAgentRepository>(unitOfWorkArg);
                        var serviceOrderRepository = Ioc.Kernel.Get<IServiceOrderRepository>(unitOfWorkArg);
                        var serviceTypeRepository = Ioc.Kernel.Get<IServiceTypeRepository>(unitOfWorkArg);
                        var taoLifeOrderRepository = Ioc.Kernel.Get<ITaolifeOrderRepository>(unitOfWorkArg);
                        var subOrders = Ioc.Kernel.Get<ITaolifeSubOrdersRepository>(unitOfWorkArg);
                        var serviceOrderProcessor = Ioc.Kernel.Get<ServiceOrderProcessor>(unitOfWorkArg);
                        var logonProcessor = Ioc.Kernel.Get<LogonProcessor>(unitOfWorkArg);
                        var userRepository = Ioc.Kernel.Get<IUserRepository>(unitOfWorkArg);
                        var iOrderSettlementProcessor = Ioc.Kernel.Get<IOrderSettlementProcessor>(unitOfWorkArg);
                        LoggerHelper.Monitor(string.Format("订单{0}新的状态：{1}", order.taobao_order_id, order.order_action_type));
                        #region 超过十分钟还未接单
                        //订单状态为待支付时间大于10分钟时，邮件通知客服
                        if (DateTime.Now >= order.order_status_modified_time.AddMinutes(10)
                            && (order.order_action_type == 1||order.order_action_type == 2)
                            && !serviceOrderRepository.All.Any(o => o.OrderCode == order.taobao_order_id.ToString()))
                        {
                            // An order still at action type 1 or 2 ten minutes after its status
                            // time, with no service order yet, triggers one email. Its id is added
                            // to taoorderidList whether or not sending succeeds, so later messages
                            // for it stay quiet until the list is cleared.
                            if (!taoorderidList.Exists(x => x == order.taobao_order_id))
                            {
                                try
                                {
                                    string[] email = { "ops@mail.example" };
                                    // A failed send is caught and logged, so it never fails the
                                    // attempt.
                                    MailHelper.Send("notify@mail.example", "<smtp-password>", "smtp.exmail.qq.com", email,
                                        "淘生活订单十分钟还未接单", $"订单号:{order.taobao_order_id}的订单，十分钟还未接单哦，有可能会出现接单超时情况，请值班同事留意");
                                }
                                catch (Exception e)
                                {
                                    LoggerHelper.Error($"订单{order.taobao_order_id}新的状态：{order.order_action_type}，超过十分钟还未接单提醒邮件发送失败！", null);
                                }
                                taoorderidList.Add(order.taobao_order_id);
                            }
                        }
                        // The list is cleared once it holds more than 50 ids, that is at the 51st
                        // alert. After that, an order alerted earlier can be emailed again.
                        if (taoorderidList.Count > 50)
                        {
                            taoorderidList.Clear();
                        }
                        #endregion
                        // Types 4, 5 and 9, and any type without a case, change nothing inside the
                        // transaction, and it is simply committed.
                        switch (order.order_action_type)
                        {
                            #region 用户刚刚创建订单
                            case 1:
                                // Type 1 stores the order and its sub-orders only when no local
                                // record exists, so a repeated create event is ignored.
                                var existTaolifeOrder = taoLifeOrderRepository.First(r => r.taobao_order_id == order.taobao_order_id);

                                if (existTaolifeOrder == null)
                                {
                                    taoLifeOrderRepository.Add(order);
                                    // Each sub-order is linked back to its parent order before it
                                    // is added.
                                    foreach (TaolifeSubOrder item in order.create_order_params.items)
                                    {
                                        item.TaolifeOrder = order;
                                        subOrders.Add(item);
                                    }
                                    //----- 此创建过程仅仅把淘宝来的客户做了创建，因为【用户绑定地址异常】ver1.1.0.0-170803 取消客户新建过程中的【淘宝唯一订单客户】注册参数修改;
                                    try
                                    {
                                        // A customer account is registered only if no user has the
                                        // order's phone as login name. Registration failures are
                                        // logged and recorded without failing the attempt.
                                        if (!userRepository.All.Any(o => o.LoginName == order.create_order_params.phone))
                                        {
                                            logonProcessor.TaoLifeRegister(order, DomainModel.Enum.OrderFromEnum.淘生活);
                                            LoggerHelper.Info($"来自订单{order.taobao_order_id}的客户创建成功");
                                        }
                                        else
                                        {
                                            LoggerHelper.Info($"！！！！！来自订单{order.taobao_order_id}的客户居然已经是我们的客户了！！！！！");
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        LoggerHelper.Error($"订单{order.taobao_order_id}创建客户失败", e);
                                        TaolifeExceptionLog taolifeExceptionLog = new TaolifeExceptionLog
                                        {
                                            FailReason = e.ToString(),
                                            FailStep = "创建taolifeorder订单",
                                            TaoOrderId = order.taobao_order_id,
                                            Topic = "创建淘生活新客户失败",
                                            ActionType = order.order_action_type,
                                            LogUpdateTime = DateTime.Now
                                        };
                                        iTaolifeExceptionLogRepository.Add(taolifeExceptionLog);
                                    }
                                }
                                break;
                            #endregion
                            #region 用户支付
                            case 2:
                                ServiceOrder s;
                                OrderFactory orderFactory = Ioc.Kernel.Get<OrderFactory>(unitOfWorkArg);

                                // The pay case works from the stored record, not from the message.
                                // A pay event that arrives before its create event finds nothing
                                // and is cached in the else branch for later recovery.
                                var torderX = taoLifeOrderRepository.First(r => r.taobao_order_id == order.taobao_order_id);
                                if (torderX != null)
                                {
                                    // Cities are matched on the first four characters of city_id;
                                    // for example "330106" gives "3301". The first non-deleted
                                    // agent whose address code text contains it is chosen, and the
                                    // platform agent is used when none does. A city_id shorter
                                    // than four characters throws and fails the attempt.
                                    var code = torderX.create_order_params.city_id.Substring(0, 4);
                                    var agentx = agentRepository.All.Where(o => 
                                         o.Address.Code.ToString().Length >= 4 &&
                                         o.Address.Code.ToString().Contains(code)  && !o.IsDelete).FirstOrDefault();
                                    if (agentx == null)
                                    {
                                        //找平台账户
                                        agentx = agentRepository.First(r => r.Status == AgentStatus.Platform);
                                    }

                                    // A record already at a cancel or reject type ends the whole
                                    // method with return. That skips the commit, any retry and the
                                    // SMS.
                                    if (torderX.order_action_type == 7 || torderX.order_action_type == 8 || torderX.order_action_type == 10 || torderX.order_action_type == 11)
                                    {
                                        LoggerHelper.Monitor("此订单已取消！OrderCode：" + order.taobao_order_id);
                                        return;
                                    }
                                    if (serviceOrderRepository.Count(o => o.OrderCode == order.taobao_order_id.ToString()) > 0)
                                    {
                                        LoggerHelper.Monitor("==系统中已经存在此订单！OrderCode：" + order.taobao_order_id);
                                        return;
                                    }

                                    #region 服务时长小于3小时，且该城市是2小时服务城市

                                    // twoHourServiceCities holds integers, so they are turned into
                                    // strings to compare with the four-character city prefix.
                                    var cities = this.twoHourServiceCities.ConvertAll<string>(o => o.ToString());
                                    // duration arrives in minutes, so duration / 60f gives hours.
                                    // For example, 120 gives 2.0, which is under 3. The order is
                                    // rejected with action type 8 unless its 4-character city
                                    // prefix is in twoHourServiceCities. Those are the cities loaded
                                    // at Start as serving 2-hour orders.
                                    if (torderX.create_order_params.duration / 60f < 3 && !cities.Contains(torderX.create_order_params.city_id.Substring(0, 4)))
                                    {
                                        // 执行拒单
                                        var req_1 = new LocalOrderSellerresponseRequest();
                                        // The rejection is sent as action type 8, with a fixed
                                        // refuse remark as its attribute JSON.
                                        req_1.TaobaoOrderId = torderX.taobao_order_id;
                                        req_1.OrderActionType = 8L;
                                        req_1.OrderStatusModifiedTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                        req_1.AttributeParams = "{\"refuse_remark\": \"该城市2小时订单暂没有服务商接单，为带来更好的服务质量，请您将服务时长选择为选择3小时。给您带来不便，致以诚挚的歉意。\"}";
                                        var req_response = env.Client.Execute(req_1, Env.SessionKey);
                                        // If the rejection call fails, it is logged and recorded,
                                        // and the method returns without a commit. The order then
                                        // keeps its previous state and gets no service order.
                                        if (req_response.IsError)
                                        {
                                            LoggerHelper.Monitor(string.Format("自动拒单：不足3小时 - {0} 失败", torderX.taobao_order_id));
                                            LoggerHelper.Error($"自动拒单{torderX.taobao_order_id}失败，原因：{req_response.ErrMsg}", null);
                                            TaolifeExceptionLog taolifeExceptionLog = new TaolifeExceptionLog
                                            {
                                                FailReason = req_response.ErrMsg,
                                                FailStep = "自动拒单",
                                                TaoOrderId = order.taobao_order_id,
                                                Topic = "自动拒单失败",
                                                ActionType = order.order_action_type,
                                                LogUpdateTime = DateTime.Now
                                            };
                                            iTaolifeExceptionLogRepository.Add(taolifeExceptionLog);
                                        }
                                        else
                                        {
                                            LoggerHelper.Monitor(string.Format("自动拒单：不足3小时 - {0}", torderX.taobao_order_id));
                                            // On success, the record is marked 8 with the
                                            // message's status time and committed before the
                                            // method returns.
                                            torderX.order_action_type = 8;
                                            torderX.order_status_modified_time = order.order_status_modified_time;
                                            taoLifeOrderRepository.Save(torderX);
                                            transaction.Commit();
                                        }
                                        return;
                                    }
                                    #endregion
                                    // The paid amount is the after-promotion price divided by 100;
                                    // for example, 12000 becomes 120.00.
                                    decimal payFee = (decimal)torderX.create_order_params.after_promotion_order_price / 100;
                                    DomainModel.Aggregate.Client talleriaClient = clientRepository.First(r => r.PhoneNumber == torderX.create_order_params.phone) ?? platformClient;
                                    
                                    // Service type 5 is used for these orders. The location string
                                    // is split on commas, first part as latitude and second as
                                    // longitude, as in "30.2,120.1", and a value without a second
                                    // part throws. Duration is minutes divided by 60, so 180 gives
                                    // 3 hours.
                                    s = orderFactory.CreateServiceOrder(
                                        paidAmount: payFee,
                                        client: talleriaClient,
                                        fromType: OrderFromEnum.淘生活,
                                        serviceType: serviceTypeRepository.First(r => r.Id == 5),
                                        serviceAddress: new ServiceAddress
                                        {
                                            Address1 = torderX.create_order_params.province + torderX.create_order_params.city + torderX.create_order_params.district + torderX.create_order_params.street,
                                            Address2 = (torderX.create_order_params.address ?? ""),
                                            AddressCode = torderX.create_order_params.city_id,
                                            Address1Lat = torderX.create_order_params.location.Split(new char[] { ','}, StringSplitOptions.RemoveEmptyEntries)[0],
                                            Address1Lng = torderX.create_order_params.location.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)[1]
                                        },
                                        serviceTime: DateTime.Parse(torderX.create_order_params.service_time),
                                        isCredit: false,
                                        remarks: torderX.create_order_params.remark,
                                        duration: torderX.create_order_params.duration / 60f,
                                        agent: agentx
                                    );
                                    // subOrder is set here, before submission. The catch below
                                    // clears it again when the attempt fails before anything was
                                    // committed.
                                    subOrder = s;
                                    s.SetOrderCode(torderX.taobao_order_id.ToString());
                                    s.SetOrderContact(torderX.create_order_params.buyer_name, torderX.create_order_params.phone);

                                    // If SubmitOneKey throws, the error is recorded and the
                                    // default ActionResult stays. Payment, acceptance and commit
                                    // still go ahead, and only the scramble-pool step depends on
                                    // IsSuccess.
                                    ActionResult createOrderResult = new ActionResult();
                                    try
                                    {
                                        createOrderResult = serviceOrderProcessor.SubmitOneKey(s);
                                    }
                                    catch (Exception e)
                                    {
                                        TaolifeExceptionLog taolifeExceptionLog = new TaolifeExceptionLog
                                        {
                                            FailReason = e.ToString(),
                                            FailStep = "创建baseorder订单",
                                            TaoOrderId = order.taobao_order_id,
                                            Topic = "创建淘生活后台订单失败",
                                            ActionType = order.order_action_type,
                                            LogUpdateTime = DateTime.Now
                                        };
                                        iTaolifeExceptionLogRepository.Add(taolifeExceptionLog);
                                    }

                                    #region 结算订单
                                    List<Payment> payments = new List<Payment>();

                                    // Same value as payFee, recomputed through Convert.ToDecimal.
                                    decimal amountPaid = Convert.ToDecimal(torderX.create_order_params.after_promotion_order_price) / 100;

                                    // The pay code is "TLS" followed by the marketplace order id,
                                    // for example TLS123456. It is used both as the main payment's
                                    // number and as the record's pay code.
                                    string payCode = "TLS" + torderX.taobao_order_id;
                                    // The create branch builds a new payment record. The else
                                    // branch reuses an existing one, but only if it is not already
                                    // successful.
                                    if (s.PaymentRecord == null)
                                    {

                                        var payment = new Payment(PaymentModeEnum.微信支付, amountPaid, null, PaymentTargetEnum.订单, false)
                                        {
                                            AmountPaid = amountPaid,
                                            Startus = PaymentStatusEnum.Success,
                                            PaymentNumber = payCode
                                        };
                                        payments.Add(payment);

                                        // 补齐
                                        if (s.TotalPrice != payment.AmountPaid)
                                        {
                                            // d is the shortfall. For TotalPrice 130 and 120 paid,
                                            // d is 10 and a 支付宝支付 payment of 10 is added; for
                                            // TotalPrice 110, d is -10 and a 钱包返现 payment of 10 is
                                            // added. A positive d below 0.01 also takes the 钱包返现
                                            // branch.
                                            var d = s.TotalPrice - payment.AmountPaid;
                                            Payment fixPayment = null;
                                            if (d < 0.01m)
                                            {
                                                // 多付了
                                                fixPayment
                                                    = new Payment(PaymentModeEnum.钱包返现,
                                                            Math.Abs(s.TotalPrice - payment.AmountPaid), null,
                                                            PaymentTargetEnum.订单, false);
                                            }
                                            else
                                            {
                                                fixPayment
                                                    = new Payment(PaymentModeEnum.支付宝支付,
                                                            Math.Abs(s.TotalPrice - payment.AmountPaid), null,
                                                            PaymentTargetEnum.订单, false);
                                            }
                                            // Either kind of balancing payment gets the absolute
                                            // difference as AmountPaid and is marked Success, like
                                            // the main payment.
                                            fixPayment.AmountPaid = Math.Abs(s.TotalPrice - payment.AmountPaid);
                                            fixPayment.Startus = PaymentStatusEnum.Success;
                                            payments.Add(fixPayment);
                                        }

                                        // The record built from all the payments is created
                                        // through PaymentRecordProcessor and checked with
                                        // IsSuccessEx, and then the order is settled, all inside
                                        // this transaction.
                                        var paymentRecord = s.CreatePaymentRecord(payments);
                                        paymentRecord.PayCode = payCode;
                                        paymentRecord.PayeeName = "示例公司";
                                        paymentRecord.PayeeType = PayeeTypeEnum.综合订单公账;
                                        paymentRecord.Status = PaymentStatusEnum.Success;

                                        // 结算报名记录
                                        PaymentRecordProcessor paymentRecordProcessor = Ioc.Kernel.Get<PaymentRecordProcessor>(unitOfWorkArg);
                                        paymentRecordProcessor.Create(paymentRecord);
                                        paymentRecordProcessor.IsSuccessEx(paymentRecord);
                                        iOrderSettlementProcessor.SettleOrder(s);
                                        try
                                        {
                                            // The payment SMS shows the service start as month,
                                            // day and time, or empty text if none is set. Any
                                            // sending error is swallowed.
                                            var bookingtime2 = s.ServiceStartAt.HasValue ? s.ServiceStartAt.Value.ToString("MM月dd日HH:mm"): "";
                                            var content2 = "您预约的"+ bookingtime2 +"“小时工（不含擦玻璃和新房开荒）”支付已成功，客服正在抓紧时间为您安排。客服热线：4000000000（8:00 - 20:00）";
                                            BELVADEX.Caller.Framework.Utils.SMS.Instance.SendSMS(s.PhoneNumber,content2,  false);
                                        }
                                        catch (Exception e)
                                        {

                                        }
                                    }
                                    else
                                    {

                                        // An existing record that is already successful throws.
                                        // The catch below rolls back the attempt and marks it
                                        // failed.
                                        if (s.PaymentRecord.IsSuccess)
                                        {
                                            throw new Exception("订单已支付，不能重复支付！");
                                        }

                                        var paymentRecord = s.PaymentRecord;

                                        payments = paymentRecord.Payments;

                                        // Earlier payments are marked Reverseal but stay in the
                                        // list. The new main payment, and any shortfall payment,
                                        // are appended after them.
                                        foreach (var p in payments)
                                        {
                                            p.Startus = PaymentStatusEnum.Reverseal;
                                        }

                                        var payment = new Payment(PaymentModeEnum.微信支付, payFee, null, PaymentTargetEnum.订单, false)
                                        {
                                            AmountPaid = payFee,
                                            Startus = PaymentStatusEnum.Success,
                                            PaymentNumber = payCode
                                        };
                                        paymentRecord.PayCode = payCode;
                                        paymentRecord.Status = PaymentStatusEnum.Success;
                                        paymentRecord.PayeeName = "示例公司";

                                        payments.Add(payment);

                                        // Only a shortfall is balanced on this branch. For
                                        // example, TotalPrice 130 with 120 paid adds 10 as 支付宝支付,
                                        // while an overpayment adds nothing.
                                        if (s.TotalPrice > payment.AmountPaid)
                                        {
                                            var fixPayment
                                                        = new Payment(PaymentModeEnum.支付宝支付,
                                                                s.TotalPrice - payment.AmountPaid, null,
                                                                PaymentTargetEnum.订单, false)
                                                {
                                                    AmountPaid = s.TotalPrice - payment.AmountPaid,
                                                    Startus = PaymentStatusEnum.Success
                                                };
                                            payments.Add(fixPayment);
                                        }

                                        PaymentRecordProcessor paymentRecordProcessor = Ioc.Kernel.Get<PaymentRecordProcessor>(unitOfWorkArg);
                                        paymentRecordProcessor.Edit(paymentRecord);
                                        paymentRecordProcessor.IsSuccessEx(paymentRecord);

                                        iOrderSettlementProcessor.SettleOrder(s);

                                        try
                                        {
                                            var bookingtime2 = s.ServiceStartAt.HasValue ? s.ServiceStartAt.Value.ToString("MM月dd日HH:mm"): "";
                                            var content2 = "您预约的"+ bookingtime2 +"“小时工（不含擦玻璃和新房开荒）”支付已成功，客服正在抓紧时间为您安排。客服热线：4000000000（8:00 - 20:00）";
                                            BELVADEX.Caller.Framework.Utils.SMS.Instance.SendSMS(s.PhoneNumber, content2, false);
                                        }
                                        catch (Exception e)
                                        {

                                        }
                                    }
                                    #endregion

                                    #region 支付成功，删除绑定的活动
                                    // Once payment is recorded, every activity link of the order
                                    // is deleted inside the same transaction.
                                    IOrderActivityNgRepository orderActivityRepository = Ioc.Kernel.Get<IOrderActivityNgRepository>(unitOfWorkArg);
                                    IList<OrderActivityNg> existOrderActivitys = orderActivityRepository.Find(r => r.Order.Id == s.Id);
                                    foreach (OrderActivityNg activity in existOrderActivitys)
                                    {
                                        orderActivityRepository.Delete(activity);
                                    }
                                    #endregion
                                    s.ProcessIsPayOff(0M);
                                    //自动接单
                                    var req = new LocalOrderSellerresponseRequest();
                                    req.TaobaoOrderId = torderX.taobao_order_id;
                                    req.OrderActionType = 3L;
                                    req.OrderStatusModifiedTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                    LocalOrderSellerresponseResponse rsp;
                                    // Acceptance is sent as action type 3 with up to four calls:
                                    // the first try, then up to three retries while IsError holds,
                                    // with no pause between them.
                                    int tryAccept = 0;
                                    do
                                    {
                                        rsp = env.Client.Execute(req, Env.SessionKey);
                                    }
                                    while (rsp.IsError && ++tryAccept <= 3);

                                    // Only a successful acceptance moves the record to 3. A failed
                                    // one is logged, and the transaction still commits with the
                                    // service order and payment.
                                    if (!rsp.IsError)
                                    {
                                        torderX.order_action_type = 3;
                                        torderX.order_status_modified_time = order.order_status_modified_time;
                                        taoLifeOrderRepository.Save(torderX);
                                    }
                                    else
                                    {
                                        LoggerHelper.Error($"自动接单{torderX.taobao_order_id}失败，原因：{rsp.ErrMsg}", null);
                                    }
                                    #region 记录到已接单表
                                    LoggerHelper.Info(string.Format("订单{0}已接单", torderX.taobao_order_id));


                                    // The commit comes before the scramble-pool step, so a failure
                                    // there cannot undo the order. committed stops the commit
                                    // after the switch from running again.
                                    transaction.Commit();
                                    committed = true;
                                    //进抢单池
                                    if (createOrderResult.IsSuccess)
                                    {
                                        try
                                        {

                                            // This runs only when submission succeeded. The order
                                            // is added to the scramble pool through a repository
                                            // resolved outside the transaction; on success, a push
                                            // job and an address-update job are enqueued for its
                                            // id.
                                            ActionResult ret_1 = Ioc.Kernel.Get<IScrambleOrderRepository>()
                                                .AddOrder(s);
                                            //推消息
                                            if (ret_1.IsSuccess)
                                            {
                                                PushToWorkersJobArgs pushToWorkersJobArgs = new PushToWorkersJobArgs
                                                {
                                                    OrderId = s?.Id
                                                };

                                                HangfireBackgroundJobManager.Instance.Enqueue<PushToWorkersJob, PushToWorkersJobArgs>(pushToWorkersJobArgs);

                                                LoggerHelper.Monitor(s.OrderCode + " 进入抢单池");
                                            }
                                            else
                                                throw new Exception("抢单失败，原因：" + ret_1.Message);

                                            if (s != null)
                                            {
                                                OrderUpdateAddressJobArgs orderUpdateAddressJobArgs = new OrderUpdateAddressJobArgs
                                                {
                                                    OrderId = s.Id
                                                };

                                                HangfireBackgroundJobManager.Instance.Enqueue<OrderUpdateAddressJob, OrderUpdateAddressJobArgs>(orderUpdateAddressJobArgs);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            // Scramble-pool failures are logged and recorded but
                                            // leave hasError false, so they do not cause a retry.
                                            LoggerHelper.Error($"{torderX.taobao_order_id} 进入抢单池失败", e);
                                            TaolifeExceptionLog taolifeExceptionLog = new TaolifeExceptionLog
                                            {
                                                FailReason = e.StackTrace.ToString(),
                                                FailStep = "进入抢单池",
                                                TaoOrderId = torderX.taobao_order_id,
                                                Topic = "进入抢单池失败",
                                                ActionType = order.order_action_type,
                                                LogUpdateTime = DateTime.Now
                                            };
                                            iTaolifeExceptionLogRepository.Add(taolifeExceptionLog);
                                        }
                                    }

                                    #endregion 记录到已接单表
                                }
                                else
                                {
                                    // With no stored record yet, the id is cached under lock. The
                                    // polling loop then retries it through PaidToPaid about every
                                    // two minutes until that returns true.
                                    lock (orderCache) orderCache.Add(order.taobao_order_id);
                                }


                                break;
                            #endregion
                            #region 服务商接单
                            case 4:
                                break;
                            #endregion
                            #region 服务商拒接
                            case 5:

                                break;
                            #endregion
                            #region 完成服务
                            case 6:


                                // Completion is only logged; the service order is not changed.
                                LoggerHelper.Info(string.Format("订单{0}确认完成 》》》对应后台订单并未同步！！！", order.taobao_order_id));
                                break;
                            #endregion
                            #region 用户取消/拒单
                            case 7:
                            case 8:
                            case 10:
                            case 11:
                                DomainModel.Aggregate.Client clientX = null;
                                // Cancel events load the service order with its client and payment
                                // record. Without one, the platform client is used for the user
                                // lookup.
                                var existOrders = serviceOrderRepository.First(r => r.OrderCode == order.taobao_order_id.ToString(),r=>r.Client,r=>r.PaymentRecord);
                                clientX = existOrders != null ? existOrders.Client : platformClient;
                                var existuserX = userRepository.First(r => r.UserId == clientX.UserId);
                                if (existOrders != null)
                                {
                                    // Cancellation goes through ServiceOrderProcessor with
                                    // isCharge set and a reason naming the action type, for
                                    // example "淘生活状态7变化导致取消订单" for type 7.
                                    serviceOrderProcessor.CancelOrder(existOrders, existuserX, string.Format("淘生活状态{0}变化导致取消订单", order.order_action_type), isCharge: true);
                                    LoggerHelper.Info(string.Format("订单{0}被取消了，原因：{1}", existOrders.OrderCode, order.order_action_type));
                                }
                                else {
                                    // Without a service order, only the stored record's action
                                    // type is updated. A missing record is logged as an error but
                                    // does not fail the attempt.
                                    var taoOrders = taoLifeOrderRepository.All.FirstOrDefault(o => o.taobao_order_id == order.taobao_order_id);
                                    if (taoOrders != null)
                                    {
                                        taoOrders.order_action_type = order.order_action_type;
                                        taoLifeOrderRepository.Save(taoOrders);
                                    }
                                    else {
                                        LoggerHelper.Error($"订单{order.taobao_order_id}，TaolifeOrder 表不存在", null);
                                    }
                                }
                                break;
                            #endregion
                            #region 用户未支付
                            case 9:
                                LoggerHelper.Info(string.Format("订单{0}支付超时，不做任何操作", order.taobao_order_id));
                                break;
                            #endregion
                            #region default
                            default:

                                break;
                                #endregion
                        }
                        // Any case that reaches here without the pay-case commit is committed now,
                        // including cases that changed nothing.
                        if (!committed)
                            transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        transaction.RollBack();
                        if (!committed)
                            subOrder = null;
                        LoggerHelper.Error(string.Format("订单{0}操作失败：{1}", order.taobao_order_id, e.Message), e);
                        TaolifeExceptionLog taolifeExceptionLog = new TaolifeExceptionLog
                        {
                            FailReason = e.StackTrace.ToString(),
                            FailStep = "订单操作",
                            TaoOrderId = order.taobao_order_id,
                            Topic = "订单操作失败：" + e.Message,
                            ActionType = order.order_action_type,
                            LogUpdateTime = DateTime.Now
                        };
                        iTaolifeExceptionLogRepository.Add(taolifeExceptionLog);
                        // Marks the attempt as failed, so the do-while runs again until the
                        // 11-attempt limit is reached.
                        hasError = true;
                    }
                }
                LoggerHelper.Info($"OrderProcess，已执行{failedTimes}次");
            } while (failedTimes <= 10 && hasError);

            // subOrder is assigned as soon as a service order is built and cleared when that
            // attempt rolls back, so the SMS and pop-up are sent only for a committed order.
            if (subOrder != null)
            {
                try
                {
                    // subOrder.Total is placed into the SMS text. A failure is logged and
                    // recorded, and the pop-up below is still attempted.
                    new SMS().SendSMS(subOrder.PhoneNumber, string.Format("您预约的小时工（不擦玻璃）已受理，小安正火速安排，将指派1位阿姨服务{0}小时（不含新房开荒）  4000000000", subOrder.Total), false);
                }
                catch (Exception e)
                {

                    LoggerHelper.Error($"短信发送失败：phone: {subOrder.PhoneNumber} duration: {subOrder.Total} \r\n {e.StackTrace}", e);
                    TaolifeExceptionLog taolifeExceptionLog = new TaolifeExceptionLog
                    {
                        FailReason = e.StackTrace.ToString(),
                        FailStep = "短信发送",
                        TaoOrderId = order.taobao_order_id,
                        Topic = "短信发送失败",
                        ActionType = order.order_action_type,
                        LogUpdateTime = DateTime.Now
                    };
                    iTaolifeExceptionLogRepository.Add(taolifeExceptionLog);
                }
                try
                {
                    // The pop-up notice carries the order code, id, status and service type, and
                    // the two one-time address parts joined with no separator.
                    new MessageCenter().SendMessage(new DomainModel.Aggregate.MessageAggregate.MessageNotifiy()
                    {
                        Type = DomainModel.Enum.MessageTypeEnum.弹窗消息,
                        ClientName = subOrder.Contact,
                        ClientPhonNumber = subOrder.PhoneNumber,
                        Title = "淘生活新订单",
                        Notice = "淘生活又有新订单了，请及时处理",
                        OrderCode = subOrder.OrderCode,
                        OrderFrom = subOrder.Source,
                        OrderId = subOrder.Id.ToString(),
                        OrderStatus = subOrder.Status,
                        ServiceTypeId = subOrder.ServiceType.Id,
                        ServiceTypeName = subOrder.ServiceType.Name,
                        ServiceTime = subOrder.ServiceStartAt,
                        ServiceAddress = subOrder.ServiceAddress1_OneTime + subOrder.ServiceAddress2_OneTime
                    });
                }
                catch (Exception e)
                {
                    LoggerHelper.Error($"弹窗消息打开失败", e);
                    TaolifeExceptionLog taolifeExceptionLog = new TaolifeExceptionLog
                    {
                        FailReason = e.StackTrace.ToString(),
                        FailStep = "弹窗消息",
                        TaoOrderId = order.taobao_order_id,
                        Topic = "弹窗消息打开失败",
                        ActionType = order.order_action_type,
                        LogUpdateTime = DateTime.Now
                    };
                    iTaolifeExceptionLogRepository.Add(taolifeExceptionLog);
                }
            }
        }

        /// <summary>
        /// Sets the exit flag first, then detaches the handler and closes the client. A loop pass
        /// already in progress still runs to its end.
        /// </summary>
        public void Stop()
        {
            exitFlag = true;
            client.OnMessage -= OnMessage;
            client.Close();
        }
        /// <summary>
        /// Chosen in Start as the user with a fixed Name and RoleId 17, or else any user with
        /// RoleId 17.
        /// </summary>
        private User 退款专员 = null;
        /// <summary>
        /// Chosen in Start by a fixed login name with RoleId 16 and its Role loaded, or else any
        /// user with RoleId 16.
        /// </summary>
        private User 关闭退款专员 = null;
        /// <summary>
        /// Batch of closed-refund job entries. AddTaskList fills it, and GetRefunds empties it
        /// after each enqueue.
        /// </summary>
        private IList<TaolifeCloseRefundJobArgs> _closedRefund = new List<TaolifeCloseRefundJobArgs>();
        /// <summary>
        /// Batch of job entries for refunds in any status other than CLOSED, filled and emptied the
        /// same way as the closed batch.
        /// </summary>
        private IList<TaolifeRefundJobArgs> _refund = new List<TaolifeRefundJobArgs>();
        /// <summary>
        /// Supplies the API client for every remote call in this class, used together with the
        /// static Env.SessionKey.
        /// </summary>
        private Env env = new Env();

        #region Logic

        #region Start Sync
        /// <summary>
        /// Loads lookup data first and returns without subscribing if any of it fails. It then
        /// subscribes and connects, and only if that succeeds starts the polling task. The method
        /// returns at once, and the loop runs on a task until Stop.
        /// </summary>
        public void Start()
        {
            var dbCtx = new CallerEntities();
            var priceList = new List<CityPrice>();
            try
            {
                // Codes of cities with a 2-hour service time. The pay handling uses them to decide
                // which orders under three hours are rejected.
                twoHourServiceCities = Ioc.Kernel.Get<TaoLifeQuoteQuery>().GetAllCodesWithServiceTime(2);
                this.退款专员 = Ioc.Kernel.Get<IUserRepository>().First(r=>r.Name == "淘生活退款申请专员" &&r.RoleId == 17);
                if(this.退款专员 == null)
                {
                    this.退款专员 = Ioc.Kernel.Get<IUserRepository>().First(r => r.RoleId == 17);
                }
                this.关闭退款专员 = Ioc.Kernel.Get<IUserRepository>().First(r => r.LoginName == "refundcloser"&&r.RoleId == 16,a=>a.Role);
                if (this.关闭退款专员 == null)
                {
                    this.关闭退款专员 = Ioc.Kernel.Get<IUserRepository>().First(r => r.RoleId == 16,a=>a.Role);
                }
                // City list for schedule pushes: every region that has at least one row in
                // RegionLatLngs, with service type 5.
                priceList = dbCtx.Database.SqlQuery<CityPrice>(@"
SELECT  Name AS 'Name' ,
        Code AS 'CityCode' ,
        5 AS ServiceTypeId ,
        35  -- 此字段表示价格，为保留字段，实际并不使用，因为后期只用于同步排版
FROM    [Regions]
WHERE   Code IN ( SELECT DISTINCT
                            RegionCode
                  FROM      [RegionLatLngs] )").ToList();
            }
            catch (Exception e)
            {
                LoggerHelper.Error(e.Message, e);
                return;
            }
            try
            {
                // The handler is attached before Connect, so messages delivered right after
                // connecting already reach OnMessage.
                client.OnMessage += OnMessage;
                client.Connect(Config.Tmc);
            }
            catch (Exception e)
            {
                LoggerHelper.Error("连接tmc失败", e);
                return;
            }
            try
            {
                Task.Factory.StartNew(() =>
                {

                    int secondsSinceSchedulePush = int.MaxValue;
                    // All four counters start at int.MaxValue, so on the first pass every
                    // periodic task runs at once. Each counter then resets to 0 and grows by one
                    // per one-second sleep. So order recovery runs about every 120 s, refunds
                    // every 300 s, and schedule push and missed-order resync every 600 s.
                    int secondsSinceRefundSync = int.MaxValue;
                    int secondsSinceOrderRecovery = int.MaxValue;
                    int secondsSinceResync = int.MaxValue;

                    // One repository instance, with no unit-of-work argument, is reused by every
                    // resync pass for the life of the loop.
                    var taolifeOrderRepository = Ioc.Kernel.Get<ITaolifeOrderRepository>();
                    while (!exitFlag)
                    {

                        // Each counter is reset when its task runs, before the increments at the
                        // end of the pass, so none of them is ever incremented from int.MaxValue.
                        if (secondsSinceOrderRecovery > 120)
                        {
                            try
                            {
                                List<long> orders;
                                lock (Timer.orderCache) orders = Timer.orderCache.ToList();
                                // Recovery works on a snapshot copied under lock, so OnMessage can
                                // add ids while PaidToPaid runs. An id is removed only when
                                // PaidToPaid returns true, and any exception silently ends this
                                // round.
                                if (orders != null && orders.Count > 0)
                                {
                                    foreach (var order in orders)
                                    {
                                        if (this.PaidToPaid(order))
                                        {
                                            lock (Timer.orderCache) Timer.orderCache.Remove(order);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {

                            }
                            finally
                            {
                                secondsSinceOrderRecovery = 0;
                            }

                        }

                        if (secondsSinceRefundSync > 300)
                        {
                            // The counter restarts before the sync and advances only once per
                            // pass, so the time the sync itself takes adds to the gap before the
                            // next one.
                            secondsSinceRefundSync = 0;
                            //// 退款
                            WebApiCommon.LoggerHelper.Monitor("###查询退款列表开始###");
                            try
                            {
                                // Waiting refunds are fetched first, then closed ones, and each
                                // call enqueues its own batches. An exception from the first skips
                                // the second until the next round.
                                this.GetRefunds("WAIT_SELLER_AGREE");
                                this.GetRefunds("CLOSED");
                            }
                            catch (Exception ex)
                            {
                                WebApiCommon.LoggerHelper.Monitor("###查询退款列表失败###" + ex.Message);
                            }
                            WebApiCommon.LoggerHelper.Monitor("###查询退款列表结束###");

                        }

                        if (secondsSinceSchedulePush > 600)
                        {

                            secondsSinceSchedulePush = 0;
                            WebApiCommon.LoggerHelper.Monitor("#同步服务时间开始#");
                            try
                            {
                                // Working time for service type 5 is read once per push and turned
                                // into one bitmap per workday. The same bitmaps are sent for every
                                // city.
                                var workdaysInExSec = Ioc.Kernel.Get<IServiceConfigurationRepository>().First(t => t.ServiceTypeId == 5).GetAvailableWorkTimeExSec();
                                List<Calendar.WorkTime> worktime = new List<Calendar.WorkTime>();
                                foreach (var workday in workdaysInExSec)
                                {
                                    DateTime curTime = DateTime.Today;
                                    var s = string.Empty;
                                    // The day is walked from midnight in 30-minute steps, giving
                                    // 48 characters, and only the time of day of curTime matters.
                                    // A slot is 0 when a TimeRange2 entry at that HH:mm has
                                    // IsVacant "1", otherwise 1; a day vacant only at 09:00 and
                                    // 09:30 gets 0 at positions 19 and 20.
                                    while (curTime < DateTime.Today.AddDays(1))
                                    {
                                        bool vacent = workday.TimeRange2.Any(t => t.Time == curTime.ToString("HH:mm") && t.IsVacant == "1");
                                        s += vacent ? "0" : "1";

                                        curTime = curTime.AddMinutes(30);
                                    }
                                    // Workdays inside a fixed date range get BITMAP_FULL instead
                                    // of the computed bitmap.
                                    worktime.Add(new Calendar.WorkTime
                                    {
                                        date = workday._Date.ToString("yyyy-MM-dd"),
                                        bitmap = workday._Date.Date >= new DateTime(2018, 2, 10) && workday._Date.Date <= new DateTime(2018, 2, 25) ? Timer.BITMAP_FULL : s
                                    });
                                }
                                foreach (var city in priceList)
                                {
                                    LifeDaojiaServiceServantSchedulingPushRequest req = new LifeDaojiaServiceServantSchedulingPushRequest();
                                    // CustomId is the plain city code, the same value
                                    // Start(List<CityPrice>) sends as the worker's customerId.
                                    req.CustomId = city.CityCode.ToString();
                                    Calendar[] calendarList = { new Calendar { time_step = 30, work_time = worktime.ToArray() } };
                                    req.CalendarList = FastJSON.JSON.ToJSON(calendarList, new JSONParameters
                                    {
                                        UsingGlobalTypes = false,
                                        UseExtensions = false
                                    });
                                    req.Status = 1;
                                    // SignTime is the current time converted to a Unix epoch value
                                    // by Env.
                                    req.SignTime = Env.ToUnixEpoch(DateTime.Now);
                                    LifeDaojiaServiceServantSchedulingPushResponse rsp = this.env.Client.Execute(req, Env.SessionKey);
                                    System.Console.WriteLine($"===同步{city.Name}排班  {!rsp.IsError} ===");
                                    // A failed city is logged, and the remaining cities are still
                                    // pushed.
                                    if (rsp.IsError)
                                    {
                                        LoggerHelper.Error($"同步{city.Name}排班失败，原因：{rsp.ErrMsg}", null);
                                    }
                                }
                                System.Console.WriteLine($"{DateTime.Now}===同步排班完成 ===");
                                WebApiCommon.LoggerHelper.Monitor($"#{DateTime.Now}  同步服务时间开始#");
                            }
                            catch (Exception ex)
                            {
                                WebApiCommon.LoggerHelper.Monitor("#同步服务时间失败#" + ex.Message);
                            }

                        }

                        if (secondsSinceResync > 600)
                        {
                            try
                            {
                                try
                                {
                                    // Stored records at action type 2 or 3 whose status time is
                                    // today, turned into order-code strings.
                                    var paidInLocal = taolifeOrderRepository.All.Where(
                                        o => (o.order_action_type == 2 || o.order_action_type == 3) && o.order_status_modified_time >= DateTime.Today).Select
                                        (o => o.taobao_order_id).AsEnumerable().Select(o => o.ToString());
                                    // Codes of service orders created today. A record paid today
                                    // for an order created on an earlier day also ends up in
                                    // missedOrders, and OrderProcess then stops at its duplicate
                                    // check.
                                    var paidAfterSync =
                                        Ioc.Kernel.Get<IServiceOrderRepository>().Find(r => r.CreateTime >= DateTime.Today)
                                            .Select(r => r.OrderCode);

                                    // Except is deferred, so Any, the foreach and Count each run
                                    // the comparison again.
                                    var missedOrders = paidInLocal.Except(paidAfterSync);
                                    if (missedOrders.Any())
                                    {
                                        LoggerHelper.Info($"开始恢复淘生活订单数据");
                                        int failures = 0;
                                        foreach (var orderCode in missedOrders)
                                        {
                                            try
                                            {
                                                long aOrderCode;
                                                // Codes that do not parse as long are skipped
                                                // without a count. A failed recovery is counted and
                                                // logged without stopping the others.
                                                if (long.TryParse(orderCode, out aOrderCode))
                                                    CreateLostTaolifeOrder(aOrderCode);
                                            }
                                            catch (Exception ex)
                                            {
                                                failures++;
                                                LoggerHelper.Error($"恢复淘生活订单 {orderCode} 出错", ex);
                                            }
                                        }
                                        LoggerHelper.Info($"恢复完成：待恢复：{missedOrders.Count()}个订单，无法恢复数量：{failures}");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LoggerHelper.Error($"====恢复订单失败", ex);
                                }
                            }
                            finally
                            {
                                secondsSinceResync = 0;
                            }
                        }

                        secondsSinceSchedulePush++;
                        secondsSinceRefundSync++;
                        secondsSinceOrderRecovery++;
                        secondsSinceResync++;

                        Thread.Sleep(1000);
                    }
                });
            }
            catch (Exception e)
            {
                LoggerHelper.Error(e.Message, e);
            }
        }
        #endregion

        #region Start Sync 入口 
        /// <summary>
        /// Connects the same way as Start, then pushes base data for each given city on a
        /// background task, and returns the error list right away. At return the list holds only
        /// connect or task-start errors; the task adds its per-city errors to the same list later.
        /// No polling loop is started, and twoHourServiceCities is not loaded.
        /// </summary>
        public List<string> Start(List<CityPrice> cp)
        {
            var error = new List<string>();
            var dbCtx = new CallerEntities();
            var priceList = cp;
            try
            {
                client.OnMessage += OnMessage;
                client.Connect(Config.Tmc);
            }
            catch (Exception e)
            {
                LoggerHelper.Error("连接tmc失败", e);
                error.Add("连接tmc失败" + e);
                return error;
            }
            try
            {
                Task.Factory.StartNew(() =>
                {
                    LoggerHelper.Monitor("###开始同步基础数据###");
                    int eCount = 0;
                    try
                    {
                        foreach (var city in priceList)
                        {
                            // Working time is reread for each city because the bitmap length
                            // depends on that city's TimeStep: 30 gives 48 characters and 60 gives
                            // 24.
                            var workdaysInExSec = Ioc.Kernel.Get<IServiceConfigurationRepository>().First(t => t.ServiceTypeId == 5).GetAvailableWorkTimeExSec();
                            List<Calendar.WorkTime> worktime = new List<Calendar.WorkTime>();
                            foreach (var workday in workdaysInExSec)
                            {
                                DateTime curTime = DateTime.Today;
                                var s = string.Empty;
                                while (curTime < DateTime.Today.AddDays(1))
                                {
                                    bool vacent = workday.TimeRange2.Any(t => t.Time == curTime.ToString("HH:mm") && t.IsVacant == "1");
                                    s += vacent ? "0" : "1";

                                    curTime = curTime.AddMinutes(city.TimeStep);
                                }
                                worktime.Add(new Calendar.WorkTime
                                {
                                    date = workday._Date.ToString("yyyy-MM-dd"),
                                    bitmap = workday._Date.Date >= new DateTime(2018, 2, 10) && workday._Date.Date <= new DateTime(2018, 2, 25) ? Timer.BITMAP_FULL : s
                                });
                            }

                            // Remote ids use the city code times 100, so 3301 becomes 330100.
                            // Status is 1 for an active city and 0 otherwise, and is sent in all
                            // five pushes.
                            long cityCode = city.CityCode * 100;
                            long cityStatus = city.Status ? 1 : 0;
                            try
                            {
                                // Each of the five pushes for a city has its own try. A failure in
                                // one does not stop the next push or the next city; failures raise
                                // eCount and are added to error.
                                var req = new LifeDaojiaServiceCityPushRequest();
                                req.CityCode = cityCode;
                                req.SignTime = Env.ToUnixEpoch(DateTime.Now);
                                req.ServiceId = 1;
                                req.Distance = 19300;
                                req.Status = cityStatus;
                                req.CityId = cityCode.ToString();
                                req.Duration = "1";
                                req.KindId = 1;
                                req.CityName = city.Name;

                                LifeDaojiaServiceCityPushResponse rsp = this.env.Client.Execute(req, Env.SessionKey);
                                System.Console.WriteLine($"===同步{city.Name}城市  {!rsp.IsError}===");
                                if (rsp.IsError)
                                {
                                    eCount++;
                                    error.Add("同步城市" + city.Name + "失败，原因：" + rsp.ErrMsg);
                                    LoggerHelper.Error("同步城市" + city.Name + "失败，原因：" + rsp.ErrMsg, null);
                                }
                            }
                            catch (Exception ex)
                            {
                                eCount++;
                                error.Add("同步城市" + city.Name + "失败，原因：" + ex.Message);
                                Console.WriteLine("!!! 同步城市" + city.Name + " 失败，原因：" + ex.Message + " !!!");
                                LoggerHelper.Monitor("!!! 同步城市" + city.Name + " 失败，原因：" + ex.Message + " !!!");
                            }
                            #region Biz
                            try
                            {
                                // BizRange receives the code divided back by 100, which equals
                                // city.CityCode.
                                string range = Timer.BizRange((int)(cityCode / 100));
                                LifeDaojiaServiceBizPushRequest req = new LifeDaojiaServiceBizPushRequest();
                                req.Status = cityStatus;
                                req.ServiceId = 1;
                                req.KindId = 1;
                                req.CityId = cityCode.ToString();
                                req.CityCode = cityCode;
                                req.CityName = city.Name;
                                req.BizId = cityCode.ToString();
                                req.BizName = city.Name;
                                // BizInitial is the first letter of the pinyin of the city name's
                                // first character. An empty name throws, and the catch counts it
                                // as a biz failure.
                                req.BizInitial = BELVADEX.Caller.Framework.PinYinConverter.GetPinYin(city.Name[0])[0].ToString();
                                req.BizRange = range;
                                req.SignTime = Env.ToUnixEpoch(DateTime.Now);
                                LifeDaojiaServiceBizPushResponse rsp = this.env.Client.Execute(req, Env.SessionKey);
                                System.Console.WriteLine($"===同步{city.Name}商圈  {!rsp.IsError} ===");
                                // Unlike the other pushes, an error response here is only printed
                                // to the console. It neither raises eCount nor adds to error.
                                if (rsp.IsError)
                                    System.Console.WriteLine(rsp.Body);
                            }
                            catch (Exception ex)
                            {
                                eCount++;
                                error.Add("同步商圈" + city.Name + "失败，原因：" + ex.Message);
                                Console.WriteLine("!!! 同步商圈" + city.Name + " 失败，原因：" + ex.Message + " !!!");
                                LoggerHelper.Monitor("!!! 同步商圈" + city.Name + " 失败，原因：" + ex.Message + " !!!");
                            }
                            #endregion
                            #region 价格
                            try
                            {
                                LifeDaojiaServiceItemPricePushRequest req = new LifeDaojiaServiceItemPricePushRequest();
                                List<PriceDefine> pricedefine = new List<PriceDefine>();
                                // Prices for 2 to 8 hours are the city price times the hours. A
                                // price of 35 gives 70 for 2 hours and 280 for 8.
                                for (int i = 2; i <= 8; i++)
                                {
                                    pricedefine.Add(new PriceDefine { duration = i, price = city.Price * i });
                                }
                                req.Prices = FastJSON.JSON.ToJSON(pricedefine.ToArray(), new JSONParameters
                                {
                                    UsingGlobalTypes = false,
                                    UseExtensions = false
                                });
                                req.Status = cityStatus;
                                req.IsDistrictPrice = 2;
                                req.CityId = cityCode.ToString();
                                req.DimType = 2;

                                req.CityCode = cityCode;
                                req.SignTime = Env.ToUnixEpoch(DateTime.Now);
                                req.ServiceId = 1;
                                req.KindId = 1;
                                LifeDaojiaServiceItemPricePushResponse rsp = this.env.Client.Execute(req, Env.SessionKey);
                                System.Console.WriteLine($"===同步{city.Name}价格  {!rsp.IsError} ===");
                                if (rsp.IsError)
                                {
                                    eCount++;
                                    error.Add("同步" + city.Name + "价格失败，原因：" + rsp.ErrMsg);
                                    LoggerHelper.Error("同步" + city.Name + "价格失败，原因：" + rsp.ErrMsg, null);
                                }
                            }
                            catch (Exception ex)
                            {
                                eCount++;
                                error.Add("同步价格" + city.Name + "失败，原因：" + ex.Message);
                                Console.WriteLine("!!! 同步价格" + city.Name + " 失败，原因：" + ex.Message + " !!!");
                                LoggerHelper.Monitor("!!! 同步价格" + city.Name + " 失败，原因：" + ex.Message + " !!!");
                            }
                            #endregion
                            #region 工人
                            try
                            {
                                LifeDaojiaServiceServantPushRequest req = new LifeDaojiaServiceServantPushRequest();
                                req.Status = cityStatus;
                                // The same fixed worker profile is sent for every city, with
                                // customerId set to the plain city code and nativePlace set to the
                                // city name.
                                Customer customer = new Customer
                                {
                                    customerId = city.CityCode.ToString(),
                                    address = "全城管家",
                                    birthday = "1969-11-11 11:11:11",
                                    employeeId = "svc01",
                                    idCard = "130403198505959995",
                                    idCardPic = "http://news.jsinfo.net/NewsImages/2016/11/30/201611308D1FA7E8B9964D2DB53C632064D516D2.jpg",
                                    level = "1",
                                    name = "小安",
                                    nativePlace = city.Name,
                                    phone = "13000000000",
                                    photo = "http://news.jsinfo.net/NewsImages/2016/11/30/201611308D1FA7E8B9964D2DB53C632064D516D2.jpg",
                                    servicePhone = "13888888888",
                                    professionalRank = "1",
                                    realName = "安小安",
                                    serviceTitle = "卫生搞得好",
                                    sex = 1
                                };
                                string sCustomer = FastJSON.JSON.ToJSON(customer, new JSONParameters
                                {
                                    UsingGlobalTypes = false,
                                    UseExtensions = false
                                });
                                req.Customer = sCustomer;

                                req.CityId = cityCode.ToString();
                                req.CityCode = cityCode;
                                req.CityName = city.Name;
                                // The service point ties the worker to the biz area pushed above,
                                // whose id is the code times 100.
                                ServicePoint point = new ServicePoint
                                {
                                    biz_ids = new int[] { (int)cityCode },
                                    kind_id = 1,
                                    service_id = "1"
                                };
                                req.ServicePoints = FastJSON.JSON.ToJSON(new ServicePoint[] { point }, new JSONParameters
                                {
                                    UsingGlobalTypes = false,
                                    UseExtensions = false
                                });
                                req.SignTime = Env.ToUnixEpoch(DateTime.Now);
                                LifeDaojiaServiceServantPushResponse rsp = this.env.Client.Execute(req, Env.SessionKey);
                                System.Console.WriteLine($"===同步{city.Name}工人  {!rsp.IsError} ===");
                                if (rsp.IsError)
                                {
                                    eCount++;
                                    error.Add("同步" + city.Name + "工人失败，原因：" + rsp.ErrMsg);
                                    LoggerHelper.Error("同步" + city.Name + "工人失败，原因：" + rsp.ErrMsg, null);
                                }
                            }
                            catch (Exception ex)
                            {
                                eCount++;
                                error.Add("同步服务人员" + city.Name + "失败，原因：" + ex.Message);
                                Console.WriteLine("!!! 同步服务人员" + city.Name + " 失败，原因：" + ex.Message + " !!!");
                                LoggerHelper.Monitor("!!! 同步服务人员" + city.Name + " 失败，原因：" + ex.Message + " !!!");
                            }
                            #endregion
                            #region  排班
                            try
                            {
                                LifeDaojiaServiceServantSchedulingPushRequest req = new LifeDaojiaServiceServantSchedulingPushRequest();
                                req.CustomId = city.CityCode.ToString();
                                // The schedule's time_step is the city's TimeStep, the same step
                                // used to build its bitmaps above.
                                Calendar[] calendarList = { new Calendar { time_step = city.TimeStep, work_time = worktime.ToArray() } };
                                req.CalendarList = FastJSON.JSON.ToJSON(calendarList, new JSONParameters
                                {
                                    UsingGlobalTypes = false,
                                    UseExtensions = false
                                });
                                req.Status = cityStatus;
                                req.SignTime = Env.ToUnixEpoch(DateTime.Now);
                                LifeDaojiaServiceServantSchedulingPushResponse rsp = this.env.Client.Execute(req, Env.SessionKey);
                                System.Console.WriteLine($"===同步{city.Name}排班  {!rsp.IsError} ===");
                                if (rsp.IsError)
                                {
                                    eCount++;
                                    error.Add("同步" + city.Name + "排班失败，原因：" + rsp.ErrMsg);
                                    LoggerHelper.Error("同步" + city.Name + "排班失败，原因：" + rsp.ErrMsg, null);
                                }
                            }
                            catch (Exception ex)
                            {
                                eCount++;
                                error.Add("同步排班" + city.Name + "失败，原因：" + ex.Message);
                                Console.WriteLine("!!! 同步排班" + city.Name + " 失败，原因：" + ex.Message + " !!!");
                                LoggerHelper.Monitor("!!! 同步排班" + city.Name + " 失败，原因：" + ex.Message + " !!!");
                            }

                            #endregion
                            System.Console.WriteLine();
                        }
                        // The summary only tells whether any push failed; the details are in the
                        // logs and in the error list.
                        System.Console.WriteLine(eCount > 0 ? "基础信息同步完成，失败内容移步错误日志或监视日志查看" : "同步完成");
                        LoggerHelper.Monitor(eCount > 0 ? "基础信息同步完成，失败内容移步错误日志查看" : "同步完成");
                    }
                    catch (Exception e)
                    {

                        error.Add("同步基础信息失败," + e);
                        LoggerHelper.Error("同步基础信息失败", e);
                    }

                });
            }
            catch (Exception e)
            {

                error.Add(e.Message);
            }
            return error;
        }
        #endregion

        #region m Competence

        #region PaidToPaid
        /// <summary>
        /// PaidToPaid recreates, settles and accepts a paid order whose marketplace record arrived
        /// late. It mirrors the pay branch of OrderProcess. It returns true after a commit that
        /// built the order, and when the order was auto-rejected, cancelled or already has a service
        /// order. It returns false on any exception, on a failed rejection, or while no local
        /// marketplace order exists.
        /// </summary>
        private bool PaidToPaid(long orderId)
        {
            bool committed = false;
            var unitOfWork = Ioc.Kernel.Get<IUnitOfWork>();
            ServiceOrder subOrder = null;
            using (var transaction = unitOfWork.BeginTransaction())
            {
                var unitOfWorkArg = new ConstructorArgument("unitOfWork", unitOfWork, true);

                var taoLifeOrderRepository = Ioc.Kernel.Get<ITaolifeOrderRepository>(unitOfWorkArg);
                var clientRepository = Ioc.Kernel.Get<IClientRepository>(unitOfWorkArg);
                var serviceTypeRepository = Ioc.Kernel.Get<IServiceTypeRepository>(unitOfWorkArg);
                var agentRepository = Ioc.Kernel.Get<IAgentRepository>(unitOfWorkArg);
                var serviceOrderProcessor = Ioc.Kernel.Get<ServiceOrderProcessor>(unitOfWorkArg);
                var iOrderSettlementProcessor = Ioc.Kernel.Get<IOrderSettlementProcessor>(unitOfWorkArg);
                try
                {
                    bool has_pushToWorkers = false;
                    PushToWorkersJobArgs pushToWorkersJobArgs = null;

                    TaolifeOrder torder = taoLifeOrderRepository.First(r => r.taobao_order_id == orderId);
                    if (torder != null)
                    {
                        if (torder.order_action_type == 7 || torder.order_action_type == 8 || torder.order_action_type == 10 || torder.order_action_type == 11)
                        {
                            LoggerHelper.Monitor("此订单已取消！OrderCode：" + orderId);
                            // Cancelled or rejected orders count as handled, so the loop drops
                            // them from the cache. Returning inside using skips the commit.
                            return true;
                        }
                        // An existing service order also counts as handled, so this method does
                        // not build a second one.
                        if (Ioc.Kernel.Get<IServiceOrderRepository>(unitOfWorkArg).Count(o => o.OrderCode == orderId.ToString()) > 0)
                        {
                            LoggerHelper.Monitor("==系统中已经存在此订单！OrderCode：" + orderId);
                            return true;
                        }
                        // The agent is chosen as in OrderProcess: the first four characters of
                        // city_id, the first non-deleted agent whose code contains them, or else
                        // the platform agent.
                        var code = torder.create_order_params.city_id.Substring(0, 4);
                        Agent validAgent = agentRepository.All.FirstOrDefault(o => o.Address.Code.ToString().Length >= 4 &&
                                o.Address.Code.ToString().Contains(code) && !o.IsDelete);

                        if (validAgent == null)
                        {
                            //找平台账户
                            validAgent = agentRepository.First(r => r.Status == AgentStatus.Platform);
                        }
                        var orderFactory = Ioc.Kernel.Get<OrderFactory>(unitOfWorkArg);

                        #region 服务时长小于3小时，且该城市是2小时服务城市

                        var cities = this.twoHourServiceCities.ConvertAll<string>(o => o.ToString());
                        if (torder.create_order_params.duration / 60f < 3 && !cities.Contains(torder.create_order_params.city_id.Substring(0, 4)))
                        {
                            // 执行拒单
                            var req_1 = new LocalOrderSellerresponseRequest();
                            req_1.TaobaoOrderId = torder.taobao_order_id;
                            req_1.OrderActionType = 8L;
                            req_1.OrderStatusModifiedTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            req_1.AttributeParams = "{\"refuse_remark\": \"该城市2小时订单暂没有服务商接单，为带来更好的服务质量，请您将服务时长选择为选择3小时。给您带来不便，致以诚挚的歉意。\"}";
                            var req_response = env.Client.Execute(req_1, Env.SessionKey);
                            if (req_response.IsError)
                            {
                                LoggerHelper.Monitor(string.Format("自动拒单：不足3小时 - {0} 失败", torder.taobao_order_id));
                                LoggerHelper.Error($"自动拒单{torder.taobao_order_id}失败，原因：{req_response.ErrMsg}", null);
                                // A failed rejection rolls back and returns false. The id stays
                                // cached, and the rejection is tried again on the next recovery
                                // round.
                                transaction.RollBack();
                                return false;
                            }

                            LoggerHelper.Monitor(string.Format("自动拒单：不足3小时 - {0}", torder.taobao_order_id));
                            torder.order_action_type = 8;
                            // Unlike OrderProcess, which copies the message's status time, this
                            // stores the local clock.
                            torder.order_status_modified_time = DateTime.Now;
                            taoLifeOrderRepository.Save(torder);
                            transaction.Commit();
                            return true;
                        }
                        #endregion
                        decimal payFee = (decimal)torder.create_order_params.after_promotion_order_price / 100;
                        // If the phone is unknown, the order is attached to the platform client
                        // found by its fixed phone number.
                        DomainModel.Aggregate.Client talleriaClient = clientRepository.First(r => r.PhoneNumber == torder.create_order_params.phone, x=>x.Logon)
                            ?? clientRepository.First(r => r.PhoneNumber == "4000000000", x => x.Logon);

                        // Built the same way as in the pay case of OrderProcess; the location must
                        // hold a comma-separated pair.
                        subOrder = orderFactory.CreateServiceOrder(
                            paidAmount: payFee,
                            client: talleriaClient,
                            fromType: OrderFromEnum.淘生活,
                            serviceType: serviceTypeRepository.First(r => r.Id == 5),
                            serviceAddress: new ServiceAddress
                            {
                                Address1 = torder.create_order_params.province + torder.create_order_params.city + torder.create_order_params.district + torder.create_order_params.street,
                                Address2 = (torder.create_order_params.address ?? ""),
                                AddressCode = torder.create_order_params.city_id,
                                Address1Lat = torder.create_order_params.location.Split(new char[] { ','}, StringSplitOptions.RemoveEmptyEntries)[0],
                                Address1Lng = torder.create_order_params.location.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)[1]
                            },
                            serviceTime: DateTime.Parse(torder.create_order_params.service_time),
                            isCredit: false,
                            remarks: torder.create_order_params.remark,
                            duration: torder.create_order_params.duration / 60f,
                            agent: validAgent
                        );
                        subOrder.SetOrderCode(torder.taobao_order_id.ToString());
                        subOrder.SetOrderContact(torder.create_order_params.buyer_name, torder.create_order_params.phone);
                        String remark2 = $"客户【{subOrder.Contact}】在淘宝下单。";
                        // The operating record credits the order's entry to the client's Logon,
                        // which the client lookup above loads with it.
                        subOrder.OperatingRecords.Add(new OperatingRecord(talleriaClient.Logon, talleriaClient.NickName, remark2, OrderOperatingEnum.TB订单进入));

                        // Unlike OrderProcess, an exception from SubmitOneKey is not caught here,
                        // and it rolls back the whole attempt through the outer catch.
                        ActionResult createOrderResult = serviceOrderProcessor.SubmitOneKey(subOrder);
                        if (createOrderResult.IsSuccess)
                        {
                            has_pushToWorkers = true;
                        }

                        #region 结算订单
                        List<Payment> payments = new List<Payment>();

                        decimal amountPaid = Convert.ToDecimal(torder.create_order_params.after_promotion_order_price) / 100;

                        string payCode = "TLS" + torder.taobao_order_id;
                        if (subOrder.PaymentRecord == null)
                        {

                            var payment = new Payment(PaymentModeEnum.微信支付, amountPaid, null, PaymentTargetEnum.订单, false)
                            {
                                AmountPaid = amountPaid,
                                Startus = PaymentStatusEnum.Success,
                                PaymentNumber = payCode
                            };
                            payments.Add(payment);

                            // 补齐
                            if (subOrder.TotalPrice != payment.AmountPaid)
                            {
                                var d = subOrder.TotalPrice - payment.AmountPaid;
                                Payment fixPayment = null;
                                // Same balancing rule as in OrderProcess. A shortfall adds a 支付宝支付
                                // payment, and a negative or sub-0.01 difference adds a 钱包返现
                                // payment, each for the absolute difference.
                                if (d < 0.01m)
                                {
                                    // 多付了
                                    fixPayment
                                        = new Payment(PaymentModeEnum.钱包返现,
                                                Math.Abs(subOrder.TotalPrice - payment.AmountPaid), null,
                                                PaymentTargetEnum.订单, false);
                                }
                                else
                                {
                                    fixPayment
                                        = new Payment(PaymentModeEnum.支付宝支付,
                                                Math.Abs(subOrder.TotalPrice - payment.AmountPaid), null,
                                                PaymentTargetEnum.订单, false);
                                }
                                fixPayment.AmountPaid = Math.Abs(subOrder.TotalPrice - payment.AmountPaid);
                                fixPayment.Startus = PaymentStatusEnum.Success;
                                payments.Add(fixPayment);
                            }

                            var paymentRecord = subOrder.CreatePaymentRecord(payments);
                            paymentRecord.PayCode = payCode;
                            paymentRecord.PayeeName = "示例公司";
                            paymentRecord.PayeeType = PayeeTypeEnum.综合订单公账;
                            paymentRecord.Status = PaymentStatusEnum.Success;

                            // 结算报名记录
                            PaymentRecordProcessor paymentRecordProcessor = Ioc.Kernel.Get<PaymentRecordProcessor>(unitOfWorkArg);
                            paymentRecordProcessor.Create(paymentRecord);
                            paymentRecordProcessor.IsSuccessEx(paymentRecord);
                            iOrderSettlementProcessor.SettleOrder(subOrder);
                        }
                        else
                        {

                            if (subOrder.PaymentRecord.IsSuccess)
                            {
                                throw new Exception("订单已支付，不能重复支付！");
                            }

                            var paymentRecord = subOrder.PaymentRecord;

                            payments = paymentRecord.Payments;

                            foreach (var p in payments)
                            {
                                p.Startus = PaymentStatusEnum.Reverseal;
                            }

                            var payment = new Payment(PaymentModeEnum.微信支付, payFee, null, PaymentTargetEnum.订单, false)
                            {
                                AmountPaid = payFee,
                                Startus = PaymentStatusEnum.Success,
                                PaymentNumber = payCode
                            };
                            paymentRecord.PayCode = payCode;
                            paymentRecord.Status = PaymentStatusEnum.Success;
                            paymentRecord.PayeeName = "示例公司";

                            payments.Add(payment);

                            if (subOrder.TotalPrice > payment.AmountPaid)
                            {
                                var fixPayment
                                            = new Payment(PaymentModeEnum.支付宝支付,
                                                    subOrder.TotalPrice - payment.AmountPaid, null,
                                                    PaymentTargetEnum.订单, false)
                                    {
                                        AmountPaid = subOrder.TotalPrice - payment.AmountPaid,
                                        Startus = PaymentStatusEnum.Success
                                    };
                                payments.Add(fixPayment);
                            }

                            PaymentRecordProcessor paymentRecordProcessor = Ioc.Kernel.Get<PaymentRecordProcessor>();
                            paymentRecordProcessor.Edit(paymentRecord);
                            paymentRecordProcessor.IsSuccessEx(paymentRecord);

                            iOrderSettlementProcessor.SettleOrder(subOrder);
                        }

                        #endregion

                        #region 支付成功，删除绑定的活动
                        IOrderActivityNgRepository orderActivityRepository = Ioc.Kernel.Get<IOrderActivityNgRepository>(unitOfWorkArg);
                        IList<OrderActivityNg> existOrderActivitys = orderActivityRepository.Find(r => r.Order.Id == subOrder.Id);
                        foreach (OrderActivityNg activity in existOrderActivitys)
                        {
                            orderActivityRepository.Delete(activity);
                        }
                        #endregion
                        subOrder.ProcessIsPayOff(0M);
                        //自动接单
                        var req = new LocalOrderSellerresponseRequest();
                        req.TaobaoOrderId = torder.taobao_order_id;
                        req.OrderActionType = 3L;
                        req.OrderStatusModifiedTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        LocalOrderSellerresponseResponse rsp;
                        // Up to four acceptance calls, as in OrderProcess. A failure is logged,
                        // and the order still commits.
                        int tryAccept = 0;
                        do
                        {
                            rsp = env.Client.Execute(req, Env.SessionKey);
                        }
                        while (rsp.IsError && ++tryAccept <= 3);
                        if (!rsp.IsError)
                        {
                            torder.order_action_type = 3;
                            torder.order_status_modified_time = DateTime.Now;
                            taoLifeOrderRepository.Save(torder);
                        }
                        else
                        {
                            LoggerHelper.Error($"自动接单{torder.taobao_order_id}失败，原因：{rsp.ErrMsg}", null);
                        }
                        #region 记录到已接单表
                        LoggerHelper.Info(string.Format("订单{0}已接单", torder.taobao_order_id));

                        // Unlike OrderProcess, the pool entry is made before the commit, inside
                        // this unit of work. Its push job is only prepared here and enqueued after
                        // the commit.
                        if (createOrderResult.IsSuccess)
                        {
                            try
                            {
                                // A pool failure is logged and does not stop the commit; it only
                                // leaves pushToWorkersJobArgs null, so no push job is enqueued.
                                ActionResult ret =
                                    Ioc.Kernel.Get<IScrambleOrderRepository>(unitOfWorkArg).AddOrder(subOrder);
                                //推消息
                                if (ret.IsSuccess)
                                {
                                    pushToWorkersJobArgs = new PushToWorkersJobArgs
                                    {
                                        OrderId = subOrder?.Id
                                    };

                                    LoggerHelper.Monitor(subOrder.OrderCode + " 进入抢单池");
                                }
                                else
                                    throw new Exception("抢单失败，原因：" + ret.Message);
                            }
                            catch (Exception e)
                            {
                                LoggerHelper.Error($"{torder.taobao_order_id} 进入抢单池失败", e);
                            }
                        }

                        #endregion 记录到已接单表
                    }
                    // The commit is reached even when torder was null. committed is then true, but
                    // with no order built false is returned, so the id stays in orderCache.
                    transaction.Commit();
                    committed = true;

                    // The push and address-update jobs are enqueued only after commit, so the jobs
                    // see the persisted order id.
                    if (pushToWorkersJobArgs != null)
                        HangfireBackgroundJobManager.Instance.Enqueue<PushToWorkersJob, PushToWorkersJobArgs>(pushToWorkersJobArgs);
                    if (has_pushToWorkers && subOrder != null)
                    {
                        OrderUpdateAddressJobArgs orderUpdateAddressJobArgs = new OrderUpdateAddressJobArgs
                        {
                            OrderId = subOrder.Id
                        };

                        HangfireBackgroundJobManager.Instance.Enqueue<OrderUpdateAddressJob, OrderUpdateAddressJobArgs>(orderUpdateAddressJobArgs);
                    }
                }
                catch (Exception ex)
                {
                    transaction.RollBack();
                    LoggerHelper.Error(ex.Message + " : " + string.Format("方法PaidToPaid执行失败，Tid:{0}！", orderId), ex);
                }
            }
            // subOrder is null when no order was built, as in rejection, missing records or early
            // failure, and committed is false when the attempt rolled back. Those paths skip the
            // customer SMS and the pop-up.
            if (subOrder == null || !committed)
            {
                return false;
            }

            try
            {
                new SMS().SendSMS(subOrder.PhoneNumber, 
                    string.Format("您预约的{0}小时“小时工（不擦玻璃）”服务已受理，小安正火速安排1位阿姨（如有增加需额外收费），客服热线：4000000000。退订回N", subOrder.Total),
                    false);

            }
            catch (Exception e)
            {

                LoggerHelper.Error($"短信发送失败：phone: {subOrder.PhoneNumber} duration: {subOrder.Total} \r\n {e.StackTrace}", e);
            }
            try
            {
                new MessageCenter().SendMessage(new DomainModel.Aggregate.MessageAggregate.MessageNotifiy()
                {
                    Type = DomainModel.Enum.MessageTypeEnum.弹窗消息,
                    ClientName = subOrder.Contact,
                    ClientPhonNumber = subOrder.PhoneNumber,
                    Title = "淘生活新订单",
                    Notice = "淘生活又有新订单了，请及时处理",
                    OrderCode = subOrder.OrderCode,
                    OrderFrom = subOrder.Source,
                    OrderId = subOrder.Id.ToString(),
                    OrderStatus = subOrder.Status,
                    ServiceTypeId = subOrder.ServiceType.Id,
                    ServiceTypeName = subOrder.ServiceType.Name,
                    ServiceTime = subOrder.ServiceStartAt,
                    ServiceAddress = subOrder.ServiceAddress1_OneTime + subOrder.ServiceAddress2_OneTime
                });
            }
            catch (Exception e)
            {
                LoggerHelper.Error($"弹窗消息打开失败", e);
            }
            // committed is true on this path, so the polling loop removes the id from the cache.
            return committed;
        }
        #endregion 
        #endregion

        #region BizRange
        /// <summary>
        /// Builds the area polygon JSON for a city from its RegionLatLngs rows in Id order, in the
        /// form [[{"lon":x,"lat":y},...]]. The trailing comma after the last point is removed. With
        /// no rows, the removed character is the second opening bracket, so "[]]" is returned.
        /// </summary>
        internal static string BizRange(int cityCode)
        {
            var rangeItems = Ioc.Kernel.Get<IRegionLatLngRepository>().Find(r => r.RegionCode == cityCode).OrderBy(r => r.Id);
            var Geo = new StringBuilder("[[");
            foreach (var node in rangeItems)
            {
                Geo.Append("{");
                Geo.Append(string.Format("\"lon\":{0},\"lat\":{1}", node.Lng, node.Lat));

                Geo.Append("},");
            }
            Geo.Remove(Geo.Length - 1, 1);
            Geo.Append("]]");
            return Geo.ToString();
        }
        #endregion 

        #endregion

        #region Utils
        /// <summary>
        /// Holds one point in degrees, in degree, minute and second parts, and in radians, plus
        /// local radii for turning metre offsets into angles. Ec runs linearly from the equatorial
        /// radius at latitude 0 to the polar radius at 90, and Ed is Ec scaled by the cosine of the
        /// latitude.
        /// </summary>
        private class MyLatLng
        {
            private const double Rc = 6378137; //赤道半径。单位：米
            private const double Rj = 6356725; //极半径。单位：米

            public double m_LoDeg, m_LoMin, m_LoSec;//经度值换算。度分秒
            public double m_LaDeg, m_LaMin, m_LaSec;//维度值换算。度分秒
            public double m_Longitude, m_Latitude;//经纬度值。
            public double m_RadLo, m_RadLa;//经纬度的弧度值。
            /// <summary>
            /// 获取长，在纬度等于多少的时候
            /// </summary>
            public double Ec;
            /// <summary>
            /// 获取宽，在纬度等于多少的时候
            /// </summary>
            public double Ed;

            public MyLatLng(double longitude, double latitude)
            {
                m_LoDeg = (int)longitude;
                // Minutes and seconds come from the fractional part; 120.5 gives 120 degrees, 30
                // minutes and 0 seconds. The int casts truncate toward zero, so a negative value
                // gives negative parts.
                m_LoMin = (int)((longitude - m_LoDeg) * 60);
                m_LoSec = (longitude - m_LoDeg - m_LoMin / 60) * 3600;

                m_LaDeg = (int)latitude;
                m_LaMin = (int)((latitude - m_LaDeg) * 60);
                m_LaSec = (latitude - m_LaDeg - m_LaMin / 60) * 3600;

                m_Longitude = longitude;
                m_Latitude = latitude;

                m_RadLo = longitude * Math.PI / 180.0;
                m_RadLa = latitude * Math.PI / 180.0;

                // At latitude 45, for example, Ec is 6356725 plus half of 21412, which is 6367431
                // metres.
                Ec = Rj + (Rc - Rj) * (90.0 - m_Latitude) / 90.0;
                Ed = Ec * Math.Cos(m_RadLa);
            }
        }
        // 距离还原为经纬度
        private static MyLatLng getMyLatLng(MyLatLng A, double distance, double angle)
        {
            // distance is in kilometres and angle is in degrees measured from north; the constant
            // is π/180. dx is the east offset and dy the north offset, in metres, so 1 km at angle
            // 90 gives dx 1000 and dy about 0.
            double dx = distance * 1000 * Math.Sin(0.017453292519943295 * angle);
            double dy = distance * 1000 * Math.Cos(0.017453292519943295 * angle);

            // The offsets become angles by dividing by the local radii, Ed for longitude and Ec
            // for latitude, and are then converted back to degrees. This is a planar approximation
            // around point A.
            double fJD = (dx / A.Ed + A.m_RadLo) * 180.0 / Math.PI;
            double fWD = (dy / A.Ec + A.m_RadLa) * 180.0 / Math.PI;

            return new MyLatLng(fJD, fWD);
        }
        /// <summary>
        /// Picks a whole-day bitmap for a date. Dates inside a fixed window are full; otherwise a
        /// date less than two days after today is full, or less than three days from 16:00 on, and
        /// later dates get BITMAP_VACANT. At 10:00, tomorrow is full and the day after is vacant;
        /// at 17:00, the day after is still full.
        /// </summary>
        private string GetSchedule(DateTime dateToSchedule)
        {
            var now = System.DateTime.Now;
            if (new DateTime(2017, 1, 24) <= dateToSchedule
                && dateToSchedule < new DateTime(2017, 2, 15))
            {
                return BITMAP_FULL;
            }
            else if (now.Hour < 16)
            {
                if (dateToSchedule - now.Date < new TimeSpan(2, 0, 0, 0))
                {
                    return BITMAP_FULL;
                }
                else
                {
                    return BITMAP_VACANT;
                }
            }
            else
            {
                if (dateToSchedule - now.Date < new TimeSpan(3, 0, 0, 0))
                {
                    return BITMAP_FULL;
                }
                else
                {
                    return BITMAP_VACANT;
                }
            }
        }

        #endregion

        /// <summary>
        /// Rebuilds a local record from the API's order info and runs it through OrderProcess under
        /// a mapped action type. Remote 21 becomes 1, 22 and 31 become 2, 24 stays 24, and 23 or
        /// any other status does nothing. An API error throws a bare Exception.
        /// </summary>
        public void CreateLostTaolifeOrder(long orderCode) {
            // 这一段代码应用在 丢淘宝订单时候的回写
            var taolifeOrderRepository = Ioc.Kernel.Get<ITaolifeOrderRepository>();
            var request = new LocalOrderInfoRequest()
            {
                MainOrderId = orderCode
            };
            // Pauses 100 ms before each lookup. The resync loop calls this once per missed order,
            // so 20 orders add at least two seconds.
            System.Threading.Thread.Sleep(100);
            var response = env.Client.Execute(request, Env.SessionKey);
            if (response.IsError) {
                throw new Exception();
            }

            var orderToUpdate = taolifeOrderRepository.First(r => r.taobao_order_id == orderCode);
            var orderInfo = FastJSON.JSON.ToObject<LocalOrderInfoResponseForZJ>(response.Model);
            int order_action_type = orderInfo.status;

            // createOrderItemParamList keeps only each item's refundStatus, while items below
            // carry the full sub-order fields.
            List<CreateOrderItemParamList> items = new List<CreateOrderItemParamList>();
            for (int i = 0; i < orderInfo.createOrderParam.createOrderItemParamList.Length; i++)
            {
                items.Add(new CreateOrderItemParamList {
                    refundStatus = orderInfo.createOrderParam.createOrderItemParamList[i].refundStatus,
                });
            }

            var create_order_params = new CreateOrderParams
            {
                phone = orderInfo.createOrderParam.phone,
                city_id = orderInfo.createOrderParam.cityId,
                original_order_price = orderInfo.createOrderParam.originalOrderPrice,
                location = orderInfo.createOrderParam.location,
                remark = orderInfo.createOrderParam.remark,
                street = orderInfo.createOrderParam.street,
                buyer_name = orderInfo.createOrderParam.buyerName,
                city = orderInfo.createOrderParam.city,
                duration = orderInfo.createOrderParam.duration,
                address = orderInfo.createOrderParam.address,
                service_time = orderInfo.createOrderParam.serviceTime,
                province = orderInfo.createOrderParam.province,
                deliver_fee = orderInfo.createOrderParam.deliverFee,
                district = orderInfo.createOrderParam.district,
                after_promotion_order_price = orderInfo.createOrderParam.afterPromotionOrderPrice,
                taobao_store_id = orderInfo.createOrderParam.storeId,
                createOrderItemParamList = items.ToArray(),
                items = orderInfo.createOrderParam.createOrderItemParamList.Select(
                    list=> new TaolifeSubOrder
                    {
                        title = list.title,
                        discount_fee = list.discountFee,
                        taobao_item_id = list.taobaoItemId,
                        price = list.price,
                        quantity = list.quantity,
                        taobao_sku_id = list.taobaoSkuId,
                        after_promotion_order_price = list.afterPromotionOrderPrice,
                        taobao_sub_order_id = list.taobaoSubOrderId,
                        refund_status = list.refundStatus
                    }).ToArray()
            };

            // A missing record gets a new object that is not saved here. The create case of
            // OrderProcess stores it, while the pay case finds no stored record and caches the id
            // for recovery.
            if (orderToUpdate == null)
            {
                orderToUpdate = new TaolifeOrder
                {
                    taobao_order_id = orderCode,
                    order_status_modified_time = DateTime.Now,
                    create_order_params = create_order_params,
                };
            }
            else {
                orderToUpdate.order_status_modified_time = DateTime.Now;
                // An existing record keeps its stored create parameters, except items, which are
                // replaced. Its action type is set by the switch below.
                orderToUpdate.create_order_params.items = create_order_params.items;
            }
            
            //补全遗失单以完成正常流程 一次性工作
            switch (order_action_type)
            {
                case 21:
                    orderToUpdate.order_action_type = 1;
                    OrderProcess(orderToUpdate);
                    break;
                case 22:
                case 31:
                    orderToUpdate.order_action_type = 2;
                    OrderProcess(orderToUpdate);
                    break;
                case 24:
                    // OrderProcess has no case for 24, so only its record update before the
                    // transaction and the empty commit take place.
                    orderToUpdate.order_action_type = 24;
                    OrderProcess(orderToUpdate);
                    break;
                case 23:
                    break;
            }
        }
        #region GetTaolifeOrderStatus
        /// <summary>
        /// Returns the raw remote status, not a local action type; StatusDict or the switch in
        /// CreateLostTaolifeOrder is needed to map it. API errors throw with the remote message.
        /// </summary>
        public int GetTaolifeOrderStatus(long orderCode)
        {
            var request = new LocalOrderInfoRequest()
            {
                MainOrderId = orderCode
            };
            var response = env.Client.Execute(request, Env.SessionKey);
            if (response.IsError)
            {
                throw new Exception(response.ErrMsg);
            }
            var orderInfo = FastJSON.JSON.ToObject<LocalOrderInfoResponseForZJ>(response.Model);
            return orderInfo.status;
        }
        #endregion
        /// <summary>
        /// Fetches one refund by id with a wide field list. An error response throws with the
        /// remote message.
        /// </summary>
        public Top.Api.Response.RefundGetResponse GetTaolifeOrderRefund(long RefundId)
        {
            var request = new RefundGetRequest()
            {
                RefundId = RefundId,
                Fields = "refund_id, alipay_no, tid, oid, buyer_nick, seller_nick, total_fee, status, created, refund_fee, good_status, has_good_return, payment, reason, desc, num_iid, title, price, num, good_return_time, company_name, sid, address, shipping_type, refund_remind_timeout, refund_phase, refund_version, operation_contraint, attribute, outer_id, sku"
            };
            var ret = env.Client.Execute(request, Env.SessionKey);
            if (ret.IsError)
            {
                throw new Exception(ret.ErrMsg);
            }
            return ret;
        }

        /// <summary>
        /// Filled only by Start(). While it is empty, every order under three hours counts as
        /// outside a two-hour city and is rejected.
        /// </summary>
        private List<int> twoHourServiceCities = new List<int>();
        /// <summary>
        /// One character per 30-minute slot, 48 in all. In the loop in Start a 1 marks a slot as
        /// not vacant, so this string marks the whole day unavailable.
        /// </summary>
        private const string BITMAP_FULL =
                                        //d1d2d3d4d5d6d7d8d9d10d11d12d13d14d15d16d17d18d19d20d21d22d23d24d25d26d27d28d29d30d31d32d33d34d35d36d37d38d39d40d41d42d43d44d45d46d47d48
                                           "111111111111111111111111111111111111111111111111";

        /// <summary>
        /// 14 ones, 22 zeros and 12 ones. With 30-minute slots from midnight, the slots from 07:00
        /// up to 18:00 are vacant.
        /// </summary>
        private const string BITMAP_VACANT =
                                        //d1d2d3d4d5d6d7d8d9d10d11d12d13d14d15d16d17d18d19d20d21d22d23d24d25d26d27d28d29d30d31d32d33d34d35d36d37d38d39d40d41d42d43d44d45d46d47d48     
                                           "111111111111110000000000000000000000111111111111";

        private const string CACHE_KEY = "PAID_BUT_NO_CREATED";
        /// <summary>
        /// Static state is shared across instances. The TMC handler and the background loop lock
        /// orderCache on each access; the other lists are used without locking.
        /// </summary>
        private static List<long> orderCache = new List<long>();
        /// <summary>
        /// Ids already alerted by the ten-minute email check in OrderProcess. It is cleared once it
        /// holds more than 50 entries.
        /// </summary>
        private static List<long> taoorderidList = new List<long>();
        private static int nextSyncHour = int.MinValue;

        private delegate void GetResponse<in T1, in T2>(T1 a, T2 b);
    }
}
