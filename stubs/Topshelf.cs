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
        /// stops it. A start or stop that throws is printed and answers Failed.
        /// </summary>
        public static TopshelfExitCode Run(Action<HostConfigurator> configure)
        {
            var host = new HostConfigurator();
            configure(host);
            if (host.Runner == null)
            {
                Console.Error.WriteLine("No service was configured.");
                return TopshelfExitCode.Failed;
            }
            Console.WriteLine($"Service: {host.ServiceName} ({host.DisplayName})");
            return host.Runner.Run();
        }
    }

    public class HostConfigurator
    {
        internal string ServiceName { get; private set; }
        internal string DisplayName { get; private set; }
        internal string Description { get; private set; }
        internal bool LocalSystem { get; private set; }
        internal IServiceRunner Runner { get; private set; }

        public void RunAsLocalSystem()
        {
            LocalSystem = true;
        }

        public void SetServiceName(string name)
        {
            ServiceName = name;
        }

        public void SetDisplayName(string name)
        {
            DisplayName = name;
        }

        public void SetDescription(string description)
        {
            Description = description;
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
                service = factory != null ? factory() : Activator.CreateInstance<T>();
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
                PosixSignalRegistration sigterm = null;
                try
                {
                    sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
                    {
                        context.Cancel = true;
                        stop.Set();
                    });
                }
                catch (PlatformNotSupportedException)
                {
                    // Only Ctrl+C stops the service here.
                }
                stop.Wait();
                Console.CancelKeyPress -= onCancel;
                sigterm?.Dispose();
            }

            Console.WriteLine("Stopping.");
            try
            {
                stopped?.Invoke(service);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("The service failed to stop: " + e);
                return TopshelfExitCode.Failed;
            }
            return TopshelfExitCode.Ok;
        }
    }
}
