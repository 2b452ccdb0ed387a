/*
 * Implements the repository contracts with Entity Framework 6 on top of a UnitOfWork that owns one
 * CallerEntities context. Every repository built from the same IUnitOfWork shares that context, so
 * a transaction begun on it covers the writes of all of them. Each write method calls SaveChanges
 * at once. Transaction wraps EF's DbContextTransaction, and ScrambleOrderRepository adds a pool
 * check on top of the generic Count and Add.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using DomainModel.Aggregate;
using DomainModel.Aggregate.ActivityAggregate;
using DomainModel.Aggregate.AuditAggregate;
using DomainModel.Aggregate.OrderAggregate;
using DomainModel.Aggregate.Taolife;
using DomainModel.Common;
using DomainModel.Repository;

namespace BELVADEX.Caller.Data
{
    public interface IUnitOfWork
    {
        CallerEntities Context { get; }
        ITransaction BeginTransaction();
    }

    public interface ITransaction : IDisposable
    {
        void Commit();
        void RollBack();
    }

    public class UnitOfWork : IUnitOfWork
    {
        /// <summary>
        /// Created with the UnitOfWork and kept for its lifetime; every repository and transaction
        /// built from this instance uses it.
        /// </summary>
        public CallerEntities Context { get; } = new CallerEntities();

        public ITransaction BeginTransaction()
        {
            return new Transaction(Context);
        }

        /// <summary>
        /// Commit saves what the context still holds, then commits. RollBack after Commit does
        /// nothing; Dispose without either rolls back.
        /// </summary>
        private class Transaction : ITransaction
        {
            private readonly CallerEntities context;
            private readonly DbContextTransaction transaction;
            private bool completed;

            public Transaction(CallerEntities context)
            {
                this.context = context;
                // Opens the EF transaction immediately, so SaveChanges calls made through this
                // context until Commit or RollBack run inside it.
                transaction = context.Database.BeginTransaction();
            }

            public void Commit()
            {
                // Pending tracked changes are flushed first so they join the transaction. If
                // SaveChanges throws, Commit stops there and completed stays false, so a later
                // RollBack still rolls back.
                context.SaveChanges();
                transaction.Commit();
                completed = true;
            }

            public void RollBack()
            {
                if (completed) return;
                transaction.Rollback();
                completed = true;
            }

            public void Dispose()
            {
                transaction.Dispose();
            }
        }
    }

    /// <summary>
    /// Generic EF6 repository over the unit of work's context.
    /// </summary>
    public class Repository<T> : IRepository<T> where T : class
    {
        protected readonly CallerEntities Context;

        public Repository(IUnitOfWork unitOfWork)
        {
            Context = unitOfWork.Context;
        }

        /// <summary>
        /// Deferred: nothing is queried until the caller enumerates, and further Where or Select
        /// calls are translated to SQL.
        /// </summary>
        public IQueryable<T> All => Context.Set<T>();

        public T First(Expression<Func<T, bool>> predicate, params Expression<Func<T, object>>[] includes)
        {
            IQueryable<T> query = Context.Set<T>();
            // Each include adds an eager load of that navigation, which is the only way First
            // returns related entities, since lazy loading is off in CallerEntities. With no
            // includes the plain set is queried.
            foreach (var include in includes)
            {
                query = query.Include(include);
            }
            return query.FirstOrDefault(predicate);
        }

        public IList<T> Find(Expression<Func<T, bool>> predicate)
        {
            // Runs the query at once and returns a new list, empty when nothing matches.
            return Context.Set<T>().Where(predicate).ToList();
        }

        public int Count(Expression<Func<T, bool>> predicate)
        {
            // Counted in the database; no entities are loaded.
            return Context.Set<T>().Count(predicate);
        }

        public void Add(T entity)
        {
            Context.Set<T>().Add(entity);
            Context.SaveChanges();
        }

        public void Save(T entity)
        {
            // A tracked entity is saved with only its changed properties. A detached one is
            // attached and marked Modified, so every scalar column is written from the object's
            // current values.
            var entry = Context.Entry(entity);
            if (entry.State == EntityState.Detached)
            {
                // Attach also attaches reachable related objects as Unchanged; only the root is
                // then marked Modified.
                Context.Set<T>().Attach(entity);
                entry.State = EntityState.Modified;
            }
            Context.SaveChanges();
        }

        public void Delete(T entity)
        {
            // Remove needs a tracked entity, so a detached instance, such as one built with just
            // its key, is attached first.
            if (Context.Entry(entity).State == EntityState.Detached)
            {
                Context.Set<T>().Attach(entity);
            }
            Context.Set<T>().Remove(entity);
            Context.SaveChanges();
        }
    }

    public class ClientRepository : Repository<Client>, IClientRepository { public ClientRepository(IUnitOfWork unitOfWork) : base(unitOfWork) { } }
    public class AgentRepository : Repository<Agent>, IAgentRepository { public AgentRepository(IUnitOfWork unitOfWork) : base(unitOfWork) { } }
    public class UserRepository : Repository<User>, IUserRepository { public UserRepository(IUnitOfWork unitOfWork) : base(unitOfWork) { } }
    public class ServiceTypeRepository : Repository<ServiceType>, IServiceTypeRepository { public ServiceTypeRepository(IUnitOfWork unitOfWork) : base(unitOfWork) { } }
    public class ServiceConfigurationRepository : Repository<ServiceConfiguration>, IServiceConfigurationRepository { public ServiceConfigurationRepository(IUnitOfWork unitOfWork) : base(unitOfWork) { } }
    public class RegionLatLngRepository : Repository<RegionLatLng>, IRegionLatLngRepository { public RegionLatLngRepository(IUnitOfWork unitOfWork) : base(unitOfWork) { } }
    public class ServiceOrderRepository : Repository<ServiceOrder>, IServiceOrderRepository { public ServiceOrderRepository(IUnitOfWork unitOfWork) : base(unitOfWork) { } }
    public class TaolifeOrderRepository : Repository<TaolifeOrder>, ITaolifeOrderRepository { public TaolifeOrderRepository(IUnitOfWork unitOfWork) : base(unitOfWork) { } }
    public class TaolifeSubOrdersRepository : Repository<TaolifeSubOrder>, ITaolifeSubOrdersRepository { public TaolifeSubOrdersRepository(IUnitOfWork unitOfWork) : base(unitOfWork) { } }
    public class TaolifeExceptionLogRepository : Repository<TaolifeExceptionLog>, ITaolifeExceptionLogRepository { public TaolifeExceptionLogRepository(IUnitOfWork unitOfWork) : base(unitOfWork) { } }
    public class TaolifeRefundOrdersRepository : Repository<TaolifeRefundOrder>, ITaolifeRefundOrdersRepository { public TaolifeRefundOrdersRepository(IUnitOfWork unitOfWork) : base(unitOfWork) { } }
    public class OrderRefundApplilcationFormsRepository : Repository<OrderRefundApplilcationForm>, IOrderRefundApplilcationFormsRepository { public OrderRefundApplilcationFormsRepository(IUnitOfWork unitOfWork) : base(unitOfWork) { } }
    public class OrderActivityNgRepository : Repository<OrderActivityNg>, IOrderActivityNgRepository { public OrderActivityNgRepository(IUnitOfWork unitOfWork) : base(unitOfWork) { } }

    public class ScrambleOrderRepository : Repository<ScrambleOrder>, IScrambleOrderRepository
    {
        public ScrambleOrderRepository(IUnitOfWork unitOfWork) : base(unitOfWork) { }

        public ActionResult AddOrder(ServiceOrder order)
        {
            // Example: for an order with Id 42, if any pool row already has OrderId 42, the method
            // returns failure with a message and adds nothing. Otherwise it inserts one row
            // stamped with local time and reports success.
            if (Count(s => s.OrderId == order.Id) > 0)
            {
                return new ActionResult { IsSuccess = false, Message = "订单已在抢单池中" };
            }
            Add(new ScrambleOrder { OrderId = order.Id, CreateTime = DateTime.Now });
            return new ActionResult { IsSuccess = true };
        }
    }
}
