using Hangfire;

namespace BELVADEX.Caller.Framework.Jobs
{
    public interface IBackgroundJob<in TArgs>
    {
        void Execute(TArgs args);
    }

    /// <summary>
    /// Runs the Hangfire job server on the storage set in GlobalConfiguration.
    /// </summary>
    public class HangfireBackgroundJobManager
    {
        public static HangfireBackgroundJobManager Instance { get; } = new HangfireBackgroundJobManager();

        private BackgroundJobServer server;

        public void Start()
        {
            server = new BackgroundJobServer();
        }

        public void Stop()
        {
            server?.Dispose();
            server = null;
        }

        /// <summary>
        /// The arguments are serialized now, so the caller may change them afterwards.
        /// </summary>
        public string Enqueue<TJob, TArgs>(TArgs args) where TJob : IBackgroundJob<TArgs>
        {
            return BackgroundJob.Enqueue<TJob>(job => job.Execute(args));
        }
    }
}
