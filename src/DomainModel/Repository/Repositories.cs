/*
 * Declares the persistence contracts the domain depends on: the generic IRepository, one marker
 * interface per entity so each gets its own Ninject binding, and the scramble-pool extension. It
 * also holds the small shared types that these contracts and ServiceConfiguration return:
 * ActionResult, the settlement contract, and the WorkDay and TimeSlot shapes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using DomainModel.Aggregate;
using DomainModel.Aggregate.ActivityAggregate;
using DomainModel.Aggregate.AuditAggregate;
using DomainModel.Aggregate.OrderAggregate;
using DomainModel.Aggregate.Taolife;
using DomainModel.Common;

namespace DomainModel.Repository
{
    /// <summary>
    /// Add, Save and Delete write at once, inside the unit of work's open transaction if any.
    /// </summary>
    public interface IRepository<T> where T : class
    {
        /// <summary>
        /// The first match with the given navigations loaded, or null when nothing matches.
        /// </summary>
        T First(Expression<Func<T, bool>> predicate, params Expression<Func<T, object>>[] includes);
        /// <summary>
        /// Runs at once; the list is empty, not null, when nothing matches.
        /// </summary>
        IList<T> Find(Expression<Func<T, bool>> predicate);
        /// <summary>
        /// Deferred query that can be composed further before it runs.
        /// </summary>
        IQueryable<T> All { get; }
        int Count(Expression<Func<T, bool>> predicate);
        void Add(T entity);
        /// <summary>
        /// A detached entity is written with all its scalar columns; a tracked one is written with
        /// just its changes.
        /// </summary>
        void Save(T entity);
        void Delete(T entity);
    }

    public interface IClientRepository : IRepository<Client> { }
    public interface IAgentRepository : IRepository<Agent> { }
    public interface IUserRepository : IRepository<User> { }
    public interface IServiceTypeRepository : IRepository<ServiceType> { }
    public interface IServiceConfigurationRepository : IRepository<ServiceConfiguration> { }
    public interface IRegionLatLngRepository : IRepository<RegionLatLng> { }
    public interface IServiceOrderRepository : IRepository<ServiceOrder> { }
    public interface ITaolifeOrderRepository : IRepository<TaolifeOrder> { }
    public interface ITaolifeSubOrdersRepository : IRepository<TaolifeSubOrder> { }
    public interface ITaolifeExceptionLogRepository : IRepository<TaolifeExceptionLog> { }
    public interface ITaolifeRefundOrdersRepository : IRepository<TaolifeRefundOrder> { }
    public interface IOrderRefundApplilcationFormsRepository : IRepository<OrderRefundApplilcationForm> { }
    public interface IOrderActivityNgRepository : IRepository<OrderActivityNg> { }

    public interface IScrambleOrderRepository : IRepository<ScrambleOrder>
    {
        /// <summary>
        /// 把订单放进抢单池；已在池中的订单不再放入
        /// </summary>
        ActionResult AddOrder(ServiceOrder order);
    }
}

namespace DomainModel.Common
{
    public class ActionResult
    {
        /// <summary>
        /// When false, Message says why; AddOrder leaves Message unset on success.
        /// </summary>
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
    }
}

namespace DomainModel.Contract
{
    public interface IOrderSettlementProcessor
    {
        /// <summary>
        /// Bound to OrderSettlementProcessor in Ioc.
        /// </summary>
        void SettleOrder(DomainModel.Aggregate.OrderAggregate.ServiceOrder order);
    }
}

namespace DomainModel.Service.ServiceConfiguration
{
    /// <summary>
    /// 一天的可预约时间
    /// </summary>
    public class WorkDay
    {
        /// <summary>
        /// Midnight of the day; slot times are offsets from it.
        /// </summary>
        public DateTime _Date { get; set; }
        /// <summary>
        /// GetAvailableWorkTimeExSec fills 48 entries, 00:00 to 23:30, closed ones included with
        /// IsVacant "0".
        /// </summary>
        public List<TimeSlot> TimeRange2 { get; set; } = new List<TimeSlot>();
    }

    public class TimeSlot
    {
        /// <summary>
        /// HH:mm
        /// </summary>
        public string Time { get; set; }

        /// <summary>
        /// "1" 空闲
        /// </summary>
        public string IsVacant { get; set; }
    }
}
