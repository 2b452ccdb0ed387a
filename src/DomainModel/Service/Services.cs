/*
 * Domain services for service orders: they submit, cancel and settle orders, record whether a
 * payment record succeeded, change refund fees, register a customer from a marketplace order,
 * store notification messages, and build new orders priced from the service type. Each processor
 * builds its repositories over the IUnitOfWork passed to its constructor, so all the repositories
 * of one processor share that unit. MessageCenter instead makes a new UnitOfWork for every
 * message. SettleOrder reads the IsSuccess flag that IsSuccessEx stores, so the payment record's
 * flag must be set before settling for the order to become Paid.
 */
using System;
using System.Linq;
using BELVADEX.Caller.Data;
using DomainModel.Aggregate;
using DomainModel.Aggregate.AuditAggregate;
using DomainModel.Aggregate.MessageAggregate;
using DomainModel.Aggregate.OperatingRecordAggregate;
using DomainModel.Aggregate.OrderAggregate;
using DomainModel.Aggregate.PaymentsAggregate;
using DomainModel.Aggregate.Taolife;
using DomainModel.Common;
using DomainModel.Contract;
using DomainModel.Enum;

namespace DomainModel.Service
{
    public class ServiceOrderProcessor
    {
        private readonly Repository<ServiceOrder> orders;
        private readonly Repository<PaymentRecord> paymentRecords;

        /// <summary>
        /// Both repositories use the same unit of work, so order and payment record changes made
        /// here go through one unit.
        /// </summary>
        public ServiceOrderProcessor(IUnitOfWork unitOfWork)
        {
            orders = new Repository<ServiceOrder>(unitOfWork);
            paymentRecords = new Repository<PaymentRecord>(unitOfWork);
        }

        /// <summary>
        /// 一键提交：保存新订单
        /// </summary>
        public ActionResult SubmitOneKey(ServiceOrder order)
        {
            // The status is overwritten whatever it was before, including Created from
            // OrderFactory.
            order.Status = OrderStatusEnum.Submitted;
            orders.Add(order);
            // Message carries the order's OrderCode rather than a text.
            return new ActionResult { IsSuccess = true, Message = order.OrderCode };
        }

        /// <summary>
        /// 取消订单；不收费时，订单成功的支付全部冲正
        /// </summary>
        public void CancelOrder(ServiceOrder order, User user, string reason, bool isCharge)
        {
            order.Status = OrderStatusEnum.Cancelled;
            // The record is added whatever isCharge is; a null user gives a null operator name
            // instead of an exception.
            order.OperatingRecords.Add(new OperatingRecord(null, user?.Name, reason, OrderOperatingEnum.取消订单));
            // With isCharge true, or with no payment record, payments are left alone and
            // PaidAmount keeps its old value.
            if (!isCharge && order.PaymentRecord != null)
            {
                // The record is fetched again by Id with its Payments loaded, so the loop below
                // sees the payment list; order.PaymentRecord itself is only used for its Id.
                var record = paymentRecords.First(r => r.Id == order.PaymentRecord.Id, r => r.Payments);
                // Only Success payments change; for payments Success 100, Success 50 and Failed
                // 30, the first two become Reverseal and the failed one stays.
                foreach (var payment in record.Payments.Where(p => p.Startus == PaymentStatusEnum.Success))
                {
                    payment.Startus = PaymentStatusEnum.Reverseal;
                }
                // PaidAmount is recomputed after the reversal, so it reflects the changed payment
                // statuses.
                order.PaidAmount = record.SuccessAmount();
            }
            // The order is saved on every path, charged or not.
            orders.Save(order);
        }
    }

    /// <summary>
    /// 消息中心：消息存入数据库，后台弹窗读取
    /// </summary>
    public class MessageCenter
    {
        public void SendMessage(MessageNotifiy message)
        {
            // Each message gets its own new unit of work, independent of any unit the caller
            // holds.
            new Repository<MessageNotifiy>(new UnitOfWork()).Add(message);
        }
    }
}

namespace DomainModel.Service.Client
{
    public class LogonProcessor
    {
        /// <summary>
        /// Every user registered by TaoLifeRegister gets this role.
        /// </summary>
        private const int CustomerRoleId = 1;
        private readonly Repository<User> users;
        private readonly Repository<DomainModel.Aggregate.Client> clients;

        public LogonProcessor(IUnitOfWork unitOfWork)
        {
            users = new Repository<User>(unitOfWork);
            clients = new Repository<DomainModel.Aggregate.Client>(unitOfWork);
        }

        /// <summary>
        /// 用淘生活订单的手机号注册用户和客户
        /// </summary>
        public void TaoLifeRegister(TaolifeOrder order, OrderFromEnum from)
        {
            // The buyer's phone serves as the user's login name, the client's phone and the
            // client's login name.
            var p = order.create_order_params;
            var user = new User { LoginName = p.phone, Name = p.buyer_name, RoleId = CustomerRoleId };
            users.Add(user);
            clients.Add(new DomainModel.Aggregate.Client
            {
                UserId = user.UserId,
                PhoneNumber = p.phone,
                NickName = p.buyer_name,
                Logon = new Logon { LoginName = p.phone }
            });
        }
    }
}

namespace DomainModel.Service.PaymentService
{
    public class PaymentRecordProcessor
    {
        private readonly Repository<PaymentRecord> records;

        public PaymentRecordProcessor(IUnitOfWork unitOfWork)
        {
            records = new Repository<PaymentRecord>(unitOfWork);
        }

        public void Create(PaymentRecord record)
        {
            records.Add(record);
        }

        public void Edit(PaymentRecord record)
        {
            records.Save(record);
        }

        /// <summary>
        /// 支付记录成功：状态成功且成功支付的金额够付应付金额
        /// </summary>
        public bool IsSuccessEx(PaymentRecord record)
        {
            // Both conditions must hold: with TotalAmount 200 and successful payments of 150 the
            // result is false even when Status is Success, while 250 gives true. The flag is saved
            // on every call.
            record.IsSuccess = record.Status == PaymentStatusEnum.Success && record.SuccessAmount() >= record.TotalAmount;
            records.Save(record);
            return record.IsSuccess;
        }
    }

    public class OrderSettlementProcessor : IOrderSettlementProcessor
    {
        private readonly Repository<ServiceOrder> orders;

        public OrderSettlementProcessor(IUnitOfWork unitOfWork)
        {
            orders = new Repository<ServiceOrder>(unitOfWork);
        }

        /// <summary>
        /// 结算：记下已付金额，支付记录成功的订单为已支付
        /// </summary>
        public void SettleOrder(ServiceOrder order)
        {
            // With no payment record PaidAmount becomes 0.
            order.PaidAmount = order.PaymentRecord?.SuccessAmount() ?? 0M;
            // The stored IsSuccess flag is read, not recomputed; when it is false the status is
            // left unchanged but the paid amount is still saved.
            if (order.PaymentRecord != null && order.PaymentRecord.IsSuccess)
            {
                order.Status = OrderStatusEnum.Paid;
            }
            orders.Save(order);
        }
    }
}

namespace DomainModel.Service.AuditService
{
    public class OrderRefundApplilcationFormsProcessor
    {
        private readonly Repository<OrderRefundApplilcationForm> forms;

        public OrderRefundApplilcationFormsProcessor(IUnitOfWork unitOfWork)
        {
            forms = new Repository<OrderRefundApplilcationForm>(unitOfWork);
        }

        public void ChangeRefundFee(OrderRefundApplilcationForm form, decimal refundFee)
        {
            // The fee is stored as given, with no range check, and saved at once.
            form.RefundFee = refundFee;
            forms.Save(form);
        }
    }
}

namespace DomainModel.Factory
{
    public class OrderFactory
    {
        /// <summary>
        /// 新建服务订单；总价为服务类型的小时价乘以时长（小时）
        /// </summary>
        public ServiceOrder CreateServiceOrder(decimal paidAmount, DomainModel.Aggregate.Client client, OrderFromEnum fromType,
            ServiceType serviceType, ServiceAddress serviceAddress, DateTime serviceTime, bool isCredit, string remarks,
            float duration, Agent agent)
        {
            // TotalPrice is the hourly price times the hours, e.g. Price 40 and duration 2.5 give
            // 100; Total keeps the hours. The address values are copied onto the order, so later
            // changes to serviceAddress don't reach it, and CreateTime is local time.
            return new ServiceOrder
            {
                Client = client,
                Source = fromType,
                ServiceType = serviceType,
                ServiceAddress1_OneTime = serviceAddress.Address1,
                ServiceAddress2_OneTime = serviceAddress.Address2,
                ServiceAddressCode = serviceAddress.AddressCode,
                ServiceAddressLat = serviceAddress.Address1Lat,
                ServiceAddressLng = serviceAddress.Address1Lng,
                ServiceStartAt = serviceTime,
                IsCredit = isCredit,
                Remarks = remarks,
                Total = duration,
                Agent = agent,
                TotalPrice = serviceType.Price * (decimal)duration,
                CreateTime = DateTime.Now,
                Status = OrderStatusEnum.Created
            };
        }
    }
}
