/*
 * Runs the sync as a Windows service through Topshelf. The Timer is built when the service is
 * constructed. On start, Hangfire storage is pointed at the CallerEntities connection, then the
 * background job manager and the timer start.
 */
using BELVADEX.Caller.Data;
using DomainModel.Repository;
using FastJSON;
using Hangfire;
using System.Data.SqlClient;
using Top.Api;
using Top.Api.Request;
using BELVADEX.Caller.DI;
using Topshelf;
using WebApiCommon;
using System.Data.Entity;
using Calendar = ProcessorTaolifeSync.Calendar;
using DomainModel.Aggregate;
using Ninject;
using BELVADEX.Caller.Framework.Jobs;

namespace ProcessorTaolifeSync
{
    /// <see cref="http://open.taobao.com/doc2/apiDetail.htm?scopeId=37&apiId=17766"/>
    class Program
    {
        static void Main(string[] args)
        {
            // Keeps FastJSON from converting DateTime values to UTC.
            JSON.Parameters.UseUTCDateTime = false;

            HostFactory.Run(x =>
            {
                x.RunAsLocalSystem();
                x.SetServiceName("ProcessTaolifeSync");
                x.SetDisplayName("淘生活同步工具");
                x.SetDescription("welririx 淘生活数据同步工具");

                x.Service<Timer>(sc =>
                {
                    sc.ConstructUsing(() => new Timer());
                    sc.WhenStarted(a =>
                    {
                        // Storage is configured before the job manager starts so that its jobs
                        // have a store to use.
                        GlobalConfiguration.Configuration.UseSqlServerStorage("CallerEntities");
                        HangfireBackgroundJobManager.Instance.Start();
                        a.Start();
                    });
                    sc.WhenStopped(a =>
                    {
                        // Stopping reverses the start order: jobs stop before the timer.
                        HangfireBackgroundJobManager.Instance.Stop();
                        a.Stop();
                    });
                });
            });
        }
    }
}
