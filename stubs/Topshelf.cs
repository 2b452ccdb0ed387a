// Stand-in for the Topshelf service host: runs the configured service in the console until Ctrl+C
// or SIGTERM. No Windows service is installed; the account and name settings are only recorded.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Topshelf
{
    public enum TopshelfExitCode
    {
        Ok = 0,
        Failed = 1
    }

    public static class HostFactory
    {
        /// <summary>
        /// Applies the configuration, starts the service and blocks until Ctrl+C or SIGTERM, then
        /// stops it. A start that throws is printed and answers Failed.
        /// </summary>
        public static TopshelfExitCode Run(Action<HostConfigurator> configure)
        {
            var host = new HostConfigurator();
            configure(host);
            Console.WriteLine($"Service: {host.ServiceName} ({host.DisplayName})");
            return host.Runner.Run();
        }
    }

    public class HostConfigurator
    {
        internal string ServiceName { get; private set; }
        internal string DisplayName { get; private set; }
        internal IServiceRunner Runner { get; private set; }

        /// <summary>
        /// An empty body in this stub. Topshelf makes the installed Windows service run under the
        /// local system account.
        /// </summary>
        public void RunAsLocalSystem()
        {
        }

        public void SetServiceName(string name)
        {
            ServiceName = name;
        }

        public void SetDisplayName(string name)
        {
            DisplayName = name;
        }

        /// <summary>
        /// The description is dropped here. Topshelf keeps it on the installed Windows service.
        /// </summary>
        public void SetDescription(string description)
        {
        }

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            Runner = service;
        }
    }

    internal interface IServiceRunner
    {
        TopshelfExitCode Run();
    }

    public class ServiceConfigurator<T> : IServiceRunner where T : class
    {
        private Func<T> factory;
        private Action<T> started;
        private Action<T> stopped;

        public void ConstructUsing(Func<T> factory)
        {
            this.factory = factory;
        }

        public void WhenStarted(Action<T> started)
        {
            this.started = started;
        }

        public void WhenStopped(Action<T> stopped)
        {
            this.stopped = stopped;
        }

        TopshelfExitCode IServiceRunner.Run()
        {
            T service;
            try
            {
                service = factory();
                started?.Invoke(service);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("The service failed to start: " + e);
                return TopshelfExitCode.Failed;
            }

            Console.WriteLine("Started. Press Ctrl+C to stop.");
            using (var stop = new ManualResetEventSlim(false))
            {
                ConsoleCancelEventHandler onCancel = (s, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                Console.CancelKeyPress += onCancel;
                using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
                {
                    context.Cancel = true;
                    stop.Set();
                }))
                {
                    stop.Wait();
                }
                Console.CancelKeyPress -= onCancel;
            }

            Console.WriteLine("Stopping.");
            stopped?.Invoke(service);
            return TopshelfExitCode.Ok;
        }
    }
}
