/*
 * Holds the service order aggregate with its payment record, refund forms, operating log and
 * scramble-pool entry, plus the enums, whose numeric values are what the database stores. Payment
 * statuses feed PaymentRecord.SuccessAmount, while ServiceOrder.ProcessIsPayOff sets IsPayOff from
 * PaidAmount. The order's methods only change its own state; saving goes through the repositories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DomainModel.Aggregate.AuditAggregate;
using DomainModel.Aggregate.OperatingRecordAggregate;
using DomainModel.Aggregate.PaymentsAggregate;
using DomainModel.Enum;

namespace DomainModel.Aggregate.OrderAggregate
{
    /// <summary>
    /// 后台服务订单
    /// </summary>
    public class ServiceOrder
    {
        public long Id { get; set; }
        public string OrderCode { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime? ServiceStartAt { get; set; }
        public OrderStatusEnum Status { get; set; }
        public OrderFromEnum Source { get; set; }
        public Client Client { get; set; }
        public Agent Agent { get; set; }
        public ServiceType ServiceType { get; set; }
        public string Contact { get; set; }
        public string PhoneNumber { get; set; }

        /// <summary>
        /// 服务时长（小时）
        /// </summary>
        public float Total { get; set; }
        /// <summary>
        /// Read by CreatePaymentRecord and ProcessIsPayOff; nothing in this class computes it.
        /// </summary>
        public decimal TotalPrice { get; set; }
        public decimal PaidAmount { get; set; }
        /// <summary>
        /// Written only by ProcessIsPayOff, which may also reset it to false.
        /// </summary>
        public bool IsPayOff { get; set; }
        public bool IsCredit { get; set; }
        public string Remarks { get; set; }
        public string ServiceAddress1_OneTime { get; set; }
        public string ServiceAddress2_OneTime { get; set; }
        public string ServiceAddressCode { get; set; }
        public string ServiceAddressLat { get; set; }
        public string ServiceAddressLng { get; set; }
        public PaymentRecord PaymentRecord { get; set; }
        /// <summary>
        /// Not initialized, so it stays null until it is loaded or assigned; OperatingRecords below
        /// starts as an empty list instead.
        /// </summary>
        public ICollection<OrderRefundApplilcationForm> Refunds { get; set; }
        public ICollection<OperatingRecord> OperatingRecords { get; set; } = new List<OperatingRecord>();

        public void SetOrderCode(string orderCode)
        {
            OrderCode = orderCode;
        }

        public void SetOrderContact(string name, string phone)
        {
            Contact = name;
            PhoneNumber = phone;
        }

        /// <summary>
        /// 用这些支付创建订单的支付记录，应付金额为订单总价
        /// </summary>
        public PaymentRecord CreatePaymentRecord(List<Payment> payments)
        {
            // Replaces any earlier record on the order. TotalAmount is a copy of TotalPrice at
            // this moment, so a later price change does not reach the record, while the payments
            // list is the caller's own instance.
            PaymentRecord = new PaymentRecord { TotalAmount = TotalPrice, Payments = payments };
            return PaymentRecord;
        }

        /// <summary>
        /// The order is paid off when what is paid, plus the allowance, covers the total price.
        /// </summary>
        public void ProcessIsPayOff(decimal allowance)
        {
            // Example: TotalPrice 200 and PaidAmount 150 with an allowance of 50 give 200 >= 200,
            // so the order is paid off; an allowance of 49.99 gives false. The flag is overwritten
            // on each call, so it can return to false.
            IsPayOff = PaidAmount + allowance >= TotalPrice;
        }
    }

    /// <summary>
    /// 服务地址
    /// </summary>
    public class ServiceAddress
    {
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string AddressCode { get; set; }
        public string Address1Lat { get; set; }
        public string Address1Lng { get; set; }
    }

    /// <summary>
    /// 抢单池中的订单
    /// </summary>
    public class ScrambleOrder
    {
        public long Id { get; set; }

        /// <summary>
        /// ServiceOrder.Id; kept as a value because the order may be tracked by another unit of work
        /// </summary>
        public long OrderId { get; set; }
        /// <summary>
        /// Set to local time by ScrambleOrderRepository.AddOrder.
        /// </summary>
        public DateTime CreateTime { get; set; }
    }
}

namespace DomainModel.Aggregate.PaymentsAggregate
{
    public class Payment
    {
        /// <summary>
        /// Parameterless constructor kept so Entity Framework can materialize rows.
        /// </summary>
        protected Payment()
        {
        }

        /// <summary>
        /// AmountPaid and Startus are not set here, so a new payment has AmountPaid 0 and status
        /// Waiting, the enum's zero value.
        /// </summary>
        public Payment(PaymentModeEnum mode, decimal amount, string remark, PaymentTargetEnum target, bool isRefund)
        {
            Mode = mode;
            Amount = amount;
            Remark = remark;
            Target = target;
            IsRefund = isRefund;
        }

        public long Id { get; set; }
        public PaymentModeEnum Mode { get; set; }
        public decimal Amount { get; set; }
        public decimal AmountPaid { get; set; }
        public string Remark { get; set; }
        public PaymentTargetEnum Target { get; set; }
        public bool IsRefund { get; set; }
        public PaymentStatusEnum Startus { get; set; }
        public string PaymentNumber { get; set; }
    }

    public class PaymentRecord
    {
        public long Id { get; set; }
        public string PayCode { get; set; }
        public string PayeeName { get; set; }
        public PayeeTypeEnum PayeeType { get; set; }
        public PaymentStatusEnum Status { get; set; }
        public decimal TotalAmount { get; set; }
        public bool IsSuccess { get; set; }
        public List<Payment> Payments { get; set; } = new List<Payment>();

        /// <summary>
        /// 成功支付的金额合计；钱包返现是退回多付的钱，要减去
        /// </summary>
        public decimal SuccessAmount()
        {
            // Example: Success payments with AmountPaid 100 by 微信支付 and 20 by 钱包返现, plus a Waiting
            // payment of 50, give 100 − 20 = 80. Amount is ignored and only AmountPaid counts; no
            // payments give 0.
            return Payments.Where(p => p.Startus == PaymentStatusEnum.Success)
                .Sum(p => p.Mode == PaymentModeEnum.钱包返现 ? -p.AmountPaid : p.AmountPaid);
        }
    }
}

namespace DomainModel.Aggregate.ActivityAggregate
{
    /// <summary>
    /// 订单绑定的活动
    /// </summary>
    public class OrderActivityNg
    {
        public long Id { get; set; }
        public OrderAggregate.ServiceOrder Order { get; set; }
    }
}

namespace DomainModel.Aggregate.AuditAggregate
{
    /// <summary>
    /// 退款申请单
    /// </summary>
    public class OrderRefundApplilcationForm
    {
        public long Id { get; set; }
        public OrderAggregate.ServiceOrder Order { get; set; }
        public long RefundId { get; set; }
        public decimal RefundFee { get; set; }
        public ApplicationFormsStatusEnum ApplicationFormsStatus { get; set; }
        public DateTime CreateTime { get; set; }
    }
}

namespace DomainModel.Aggregate.OperatingRecordAggregate
{
    /// <summary>
    /// 订单操作记录
    /// </summary>
    public class OperatingRecord
    {
        protected OperatingRecord()
        {
        }

        public OperatingRecord(Logon logon, string nickName, string remark, OrderOperatingEnum operating)
        {
            Logon = logon;
            NickName = nickName;
            Remark = remark;
            Operating = operating;
            // CreateTime is local time at construction, not the time the record is saved.
            CreateTime = DateTime.Now;
        }

        public long Id { get; set; }
        public Logon Logon { get; set; }
        public string NickName { get; set; }
        public string Remark { get; set; }
        public OrderOperatingEnum Operating { get; set; }
        public DateTime CreateTime { get; set; }
    }
}

namespace DomainModel.Aggregate.MessageAggregate
{
    /// <summary>
    /// 后台弹窗消息
    /// </summary>
    public class MessageNotifiy
    {
        public long Id { get; set; }
        public MessageTypeEnum Type { get; set; }
        public string ClientName { get; set; }
        public string ClientPhonNumber { get; set; }
        public string Title { get; set; }
        public string Notice { get; set; }
        public string OrderCode { get; set; }
        public OrderFromEnum OrderFrom { get; set; }
        public string OrderId { get; set; }
        public OrderStatusEnum OrderStatus { get; set; }
        public int ServiceTypeId { get; set; }
        public string ServiceTypeName { get; set; }
        public DateTime? ServiceTime { get; set; }
        public string ServiceAddress { get; set; }
    }
}

namespace DomainModel.Enum
{
    /// <summary>
    /// These numbers are what the database columns hold, so renumbering an enum member changes the
    /// meaning of rows already stored.
    /// </summary>
    public enum OrderFromEnum { 后台 = 0, 淘生活 = 1 }

    public enum OrderStatusEnum { Created = 0, Submitted = 1, Paid = 2, Cancelled = 3 }

    public enum MessageTypeEnum { 弹窗消息 = 1 }

    public enum PaymentModeEnum { 微信支付 = 1, 支付宝支付 = 2, 钱包返现 = 3 }

    public enum PaymentTargetEnum { 订单 = 1 }

    /// <summary>
    /// Waiting is 0, the default of every new Payment's status; only Success counts in
    /// SuccessAmount.
    /// </summary>
    public enum PaymentStatusEnum { Waiting = 0, Success = 1, Reverseal = 2 }

    public enum PayeeTypeEnum { 综合订单公账 = 1 }

    public enum ApplicationFormsStatusEnum { Audit = 0, Closed = 1 }

    public enum OrderOperatingEnum { TB订单进入 = 1, 取消订单 = 2 }
}
