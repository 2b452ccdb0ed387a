/*
 * Argument types and background jobs. Two jobs open and close refund application forms from lists
 * of marketplace refunds. A third pushes a new-order notice to the audience of the order's agent,
 * and a fourth refreshes an order's service address from the marketplace's order detail. Each
 * Execute makes its own UnitOfWork and repositories, so no state is shared between jobs or runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BELVADEX.Caller.Data;
using BELVADEX.Caller.Framework.Jobs;
using BELVADEX.Caller.Framework.Utils;
using DomainModel.Aggregate.AuditAggregate;
using DomainModel.Aggregate.OrderAggregate;
using DomainModel.Enum;
using ProcessorEllevelSync;
using ProcessorTaolifeSync;
using Top.Api.Request;

namespace WebApiCommon.Jobs
{
    public class TaolifeRefundJobArgs
    {
        public long RefundId { get; set; }
        public string OrderCode { get; set; }
        public decimal RefundFee { get; set; }
    }

    public class TaolifeRefundJobListArgs
    {
        public IList<TaolifeRefundJobArgs> RefundList { get; set; }
    }

    public class TaolifeCloseRefundJobArgs
    {
        public long RefundId { get; set; }
        public string OrderCode { get; set; }
        public decimal RefundFee { get; set; }
    }

    public class TaolifeCloseRefundJobListArgs
    {
        public IList<TaolifeCloseRefundJobArgs> ClosedRefundList { get; set; }
    }

    public class PushToWorkersJobArgs
    {
        public long? OrderId { get; set; }
    }

    public class OrderUpdateAddressJobArgs
    {
        public long OrderId { get; set; }
    }

    /// <summary>
    /// 为每个还没有退款申请单的订单开一张审核中的退款申请单
    /// </summary>
    public class TaolifeRefundJob : IBackgroundJob<TaolifeRefundJobListArgs>
    {
        public void Execute(TaolifeRefundJobListArgs args)
        {
            var unitOfWork = new UnitOfWork();
            var orders = new Repository<ServiceOrder>(unitOfWork);
            var forms = new Repository<OrderRefundApplilcationForm>(unitOfWork);
            foreach (var refund in args.RefundList)
            {
                // Refunds whose order code matches no order are skipped.
                var order = orders.First(o => o.OrderCode == refund.OrderCode);
                // Any existing form for the order, whatever its status, blocks a new one, so an
                // order whose form was closed gets no second form here.
                if (order == null || forms.Count(f => f.Order.Id == order.Id) > 0) continue;
                forms.Add(new OrderRefundApplilcationForm
                {
                    Order = order,
                    RefundId = refund.RefundId,
                    RefundFee = refund.RefundFee,
                    ApplicationFormsStatus = ApplicationFormsStatusEnum.Audit,
                    CreateTime = DateTime.Now
                });
                LoggerHelper.Info($"TaolifeRefundJob 订单{refund.OrderCode}退款申请单已创建，退款单{refund.RefundId}");
            }
        }
    }

    /// <summary>
    /// 关闭订单还在审核中的退款申请单
    /// </summary>
    public class TaolifeCloseRefundJob : IBackgroundJob<TaolifeCloseRefundJobListArgs>
    {
        public void Execute(TaolifeCloseRefundJobListArgs args)
        {
            var forms = new Repository<OrderRefundApplilcationForm>(new UnitOfWork());
            foreach (var refund in args.ClosedRefundList)
            {
                // Only forms still in Audit are closed; forms already Closed are not touched. Each
                // form is saved on its own.
                foreach (var form in forms.Find(f => f.Order.OrderCode == refund.OrderCode && f.ApplicationFormsStatus == ApplicationFormsStatusEnum.Audit))
                {
                    form.ApplicationFormsStatus = ApplicationFormsStatusEnum.Closed;
                    forms.Save(form);
                    LoggerHelper.Info($"TaolifeCloseRefundJob 订单{refund.OrderCode}退款申请单{form.Id}已关闭");
                }
            }
        }
    }

    /// <summary>
    /// 把抢单池里的新订单推送给订单所属服务商的阿姨
    /// </summary>
    public class PushToWorkersJob : IBackgroundJob<PushToWorkersJobArgs>
    {
        public void Execute(PushToWorkersJobArgs args)
        {
            // The Agent is loaded with the order so the push audience can be built from it.
            var order = new Repository<ServiceOrder>(new UnitOfWork()).First(o => o.Id == args.OrderId, o => o.Agent);
            if (order == null) return;
            // The audience is "agent_" followed by the agent's Id; with no agent the Id part is
            // empty, giving "agent_". The content holds the code, the start as month, day and
            // time, both address lines and Total in hours.
            AppPush.Instance.Push("agent_" + order.Agent?.Id, "新订单",
                $"订单{order.OrderCode}：{order.ServiceStartAt:MM月dd日HH:mm} {order.ServiceAddress1_OneTime}{order.ServiceAddress2_OneTime}，{order.Total}小时");
        }
    }

    /// <summary>
    /// 按淘宝最新的订单信息更新服务订单的地址
    /// </summary>
    public class OrderUpdateAddressJob : IBackgroundJob<OrderUpdateAddressJobArgs>
    {
        public void Execute(OrderUpdateAddressJobArgs args)
        {
            var orders = new Repository<ServiceOrder>(new UnitOfWork());
            var order = orders.First(o => o.Id == args.OrderId);
            if (order == null) return;
            // OrderCode must be a number: long.Parse throws on any other code, which ends the job
            // with that exception.
            var rsp = new Env().Client.Execute(new LocalOrderInfoRequest { MainOrderId = long.Parse(order.OrderCode) }, Env.SessionKey);
            if (rsp.IsError)
            {
                LoggerHelper.Error($"OrderUpdateAddressJob 订单{order.OrderCode}查询失败：{rsp.ErrMsg}", null);
                return;
            }
            var p = FastJSON.JSON.ToObject<LocalOrderInfoResponseForZJ>(rsp.Model).createOrderParam;
            // Location is "lat,lng": "30.1,120.2" gives Lat "30.1" and Lng "120.2". Fewer than two
            // non-empty parts makes location[1] throw.
            var location = p.location.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // The parts are joined with no separator, and a null part adds nothing; a null address
            // becomes an empty second line.
            var address1 = p.province + p.city + p.district + p.street;
            var address2 = p.address ?? "";
            // The save is skipped only when both lines and both coordinates match;
            // ServiceAddressCode is not compared, so a change in cityId alone is not stored.
            if (order.ServiceAddress1_OneTime == address1 && order.ServiceAddress2_OneTime == address2 &&
                order.ServiceAddressLat == location[0] && order.ServiceAddressLng == location[1]) return;
            order.ServiceAddress1_OneTime = address1;
            order.ServiceAddress2_OneTime = address2;
            order.ServiceAddressCode = p.cityId;
            order.ServiceAddressLat = location[0];
            order.ServiceAddressLng = location[1];
            orders.Save(order);
            LoggerHelper.Info($"OrderUpdateAddressJob 订单{order.OrderCode}地址已更新：{address1}{address2}");
        }
    }
}
