/*
 * Builds the single Ninject kernel that the caller resolves services from. Each repository
 * interface maps to its EF6 class over CallerEntities, IUnitOfWork maps to UnitOfWork, and the
 * settlement contract maps to OrderSettlementProcessor.
 */
using BELVADEX.Caller.Data;
using DomainModel.Contract;
using DomainModel.Repository;
using DomainModel.Service.PaymentService;
using Ninject;

namespace BELVADEX.Caller.DI
{
    /// <summary>
    /// The container. Concrete processors, the factory and the queries resolve without a binding.
    /// </summary>
    public static class Ioc
    {
        /// <summary>
        /// Built once by the static initializer, the first time Ioc is touched; every caller shares
        /// this kernel.
        /// </summary>
        public static IKernel Kernel { get; } = CreateKernel();

        private static IKernel CreateKernel()
        {
            // LoadExtensions = false stops Ninject from scanning for extension modules, so only
            // the bindings below exist.
            var kernel = new StandardKernel(new NinjectSettings { LoadExtensions = false });
            // No scope is given, so Ninject's transient default applies: each IUnitOfWork
            // resolution builds a new UnitOfWork and CallerEntities. Two repositories resolved
            // separately therefore do not share a context or its transactions.
            kernel.Bind<IUnitOfWork>().To<UnitOfWork>();
            kernel.Bind<IClientRepository>().To<ClientRepository>();
            kernel.Bind<IAgentRepository>().To<AgentRepository>();
            kernel.Bind<IUserRepository>().To<UserRepository>();
            kernel.Bind<IServiceTypeRepository>().To<ServiceTypeRepository>();
            kernel.Bind<IServiceConfigurationRepository>().To<ServiceConfigurationRepository>();
            kernel.Bind<IRegionLatLngRepository>().To<RegionLatLngRepository>();
            kernel.Bind<IServiceOrderRepository>().To<ServiceOrderRepository>();
            kernel.Bind<ITaolifeOrderRepository>().To<TaolifeOrderRepository>();
            kernel.Bind<ITaolifeSubOrdersRepository>().To<TaolifeSubOrdersRepository>();
            kernel.Bind<ITaolifeExceptionLogRepository>().To<TaolifeExceptionLogRepository>();
            kernel.Bind<ITaolifeRefundOrdersRepository>().To<TaolifeRefundOrdersRepository>();
            kernel.Bind<IOrderRefundApplilcationFormsRepository>().To<OrderRefundApplilcationFormsRepository>();
            kernel.Bind<IOrderActivityNgRepository>().To<OrderActivityNgRepository>();
            kernel.Bind<IScrambleOrderRepository>().To<ScrambleOrderRepository>();
            kernel.Bind<IOrderSettlementProcessor>().To<OrderSettlementProcessor>();
            return kernel;
        }
    }
}
