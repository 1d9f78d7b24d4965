/*
 * Runs the daemon as a Windows service: OnStart builds the service provider and starts a dedicated
 * thread that polls the server for tasks until a stop is requested. Each cycle purges stale cache
 * files and waits out the poll period. It then uploads newly signed packages when distributing to
 * WSUS, fetches the remote tasks for DaemonWorkItem, and saves the config timestamps. Two
 * cancellation sources are shared: the stop source ends the loop, and a linked delay source lets
 * the PollTasksNow command cut the wait short. Other custom commands toggle file logging, reload
 * config, clear the cache or mark every pending task failed.
 */
using Welrotec.SVM.Patch.Daemon.Serialization;
using System;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
#nullable enable

namespace Welrotec.SVM.Patch.Daemon
{
    /// <summary>
    /// One-time task execution every PollPeriod seconds
    /// </summary>
    public class DaemonService : ServiceBase
    {
        /// <summary>
        /// Custom service commands arrive as integers, and Windows reserves values below 128, so
        /// these members run from 128 to 133 in declaration order.
        /// </summary>
        public enum CustomCommand
        {
            EnableLogging = 128,
            DisableLogging,
            PollTasksNow,
            ReloadConfig,
            ClearCache,
            FlushTasks,
        }

        CancellationTokenSource? _cancelSource;
        /// <summary>
        /// Linked to the stop source, so a stop also ends any pending delay. It is replaced after
        /// each PollTasksNow because a canceled source stays canceled.
        /// </summary>
        CancellationTokenSource? _cancelPollDelay;
        Thread? _taskThread;
        IServiceProvider? Services;

        public DaemonService()
        {
            ServiceName = DaemonConsts.ServiceName;
        }

        #region ServiceBase

        protected override void OnStart(string[] args)
        {
            _cancelSource = new CancellationTokenSource();
            _cancelPollDelay = CancellationTokenSource.CreateLinkedTokenSource(_cancelSource.Token);
            Services = new DaemonServiceProvider(_cancelSource.Token);
            DaemonLogger.Log.ConfigStart(DaemonConsts.Version.ToString());
            _taskThread = new Thread(ServiceMain);
            // The provider is passed as the thread argument. The loop runs on its own thread so
            // that OnStart can return to the service control manager.
            _taskThread.Start(Services);
            base.OnStart(args);
        }

        protected override void OnStop()
        {
            DaemonLogger.Log.Trace("Service stop requested");
            _cancelSource!.Cancel();
            // Join waits until the loop notices cancellation and exits, so ConfigEnd is logged
            // only after polling has stopped.
            _taskThread!.Join();
            DaemonLogger.Log.ConfigEnd(DaemonConsts.Version.ToString());
            base.OnStop();
        }

        protected override void OnCustomCommand(int command)
        {
            base.OnCustomCommand(command);
            var customCommand = (CustomCommand)command;
            switch (customCommand)
            {
                // Turn logging output on and off
                case CustomCommand.EnableLogging:
                    // Only the file listener is toggled; other outputs keep logging.
                    Services.GetService<FileEventListener>().Enabled = true;
                    DaemonLogger.Log.ServiceLoggingEnabled();
                    break;
                case CustomCommand.DisableLogging:
                    DaemonLogger.Log.ServiceLoggingDisabled();
                    Services.GetService<FileEventListener>().Enabled = false;
                    break;

                // Force a poll cycle
                case CustomCommand.PollTasksNow:
                    DaemonLogger.Log.ServicePollTasksNow();
                    // Canceling wakes the delay in NextPoll. A fresh linked source is needed
                    // because the canceled one would make every later delay end at once.
                    _cancelPollDelay!.Cancel();
                    _cancelPollDelay = CancellationTokenSource.CreateLinkedTokenSource(_cancelSource!.Token);
                    break;

                // Reload the config cache
                case CustomCommand.ReloadConfig:
                    DaemonLogger.Log.ServiceReloadConfig();
                    var config = Services.GetService<IDaemonConfig>();
                    // Reloads into the existing config object, so later reads through the provider
                    // see the new values.
                    config.Load();
                    config.LogConfiguration();
                    break;

                // Clear the file cache
                case CustomCommand.ClearCache:
                    DaemonLogger.Log.ServiceClearCache();
                    // A cutoff of now removes every entry already in the cache.
                    Services.GetService<IFileCache>().RemoveEntriesCreatedBefore(DateTimeOffset.UtcNow);
                    break;

                // Flush all tasks
                case CustomCommand.FlushTasks:
                    DaemonLogger.Log.ServiceFlushTasks();
                    var api = Services.GetService<ISvmApi>();
                    var tasks = api.GetTasksAsync();
                    // Blocks the service control thread while the task list is fetched and each
                    // task is reported Failed, one after another.
                    tasks.Wait();
                    foreach (var task in tasks.Result.Tasks)
                    {
                        api.UpdateTaskAsync(task, DaemonTaskStatus.Failed, "flushing tasks").Wait();
                    }
                    break;
            }
        }

        #endregion

        void ServiceMain(object? services)
        {
            var t = PollSvmIndefinitely((IServiceProvider)services!);
            try
            {
                t.Wait();
            }
            catch (OperationCanceledException)
            {
                // a normal part of stopping the service
            }
            catch (Exception ex)
            {
                DaemonLogger.Log.UnhandledException(ex, true);
            }

            if (t.Exception is not null)
                DaemonLogger.Log.UnhandledException(t.Exception, true);
        }

        /// <summary>
        /// The service sends remote commands to the server, some of which execute fast, other results long-running.
        /// </summary>
        async Task PollSvmIndefinitely(IServiceProvider services)
        {
            try
            {
                var svm = services.GetService<ISvmApi>();
                var config = services.GetService<IDaemonConfig>();
                var cancelToken = _cancelSource!.Token;
                var cache = services.GetService<IFileCache>();
                var signing = services.GetService<IFileSigner>();

                // Runs once before the loop. A missing WSUS or Intune setting throws, and the
                // generic catch below logs and rethrows it, which ends the thread.
                CheckConfigurationDetails(config);

                while (!cancelToken.IsCancellationRequested)
                {
                    // Delete all stale files
                    cache.RemoveEntriesCreatedBefore(DateTimeOffset.UtcNow - DaemonConsts.CacheExpiry);

                    // Delay before attempting another remote command cycle
                    await NextPoll(config);
                    // NextPoll swallows cancellation of its delay, so a stop that arrived during
                    // the wait is caught here and ends the loop through the
                    // OperationCanceledException handler.
                    cancelToken.ThrowIfCancellationRequested();

                    // Send back any signed files: only required for WSUS
                    if (config.DistributionTo == DistributionSystem.WSUS)
                    {
                        // If one upload fails, the failure is logged and the remaining files are
                        // still attempted.
                        foreach (var file in signing.GetNewSignedFiles())
                        {
                            try { await svm.PackageSignedAsync(file); }
                            catch (SvmApiException ex) { DaemonLogger.Log.ApiFailedDuringTasks(ex); }
                        }
                    }

                    try
                    {
                        // Stamped before the request, so the next delay is measured from this
                        // attempt even if it fails. SvmLastPollSuccess changes only after the
                        // tasks are received.
                        config.SvmLastPolled = DateTimeOffset.UtcNow;
                        var remoteTasksResponse = await svm.GetTasksAsync();
                        config.SvmLastPollSuccess = DateTimeOffset.UtcNow;
                        await DaemonWorkItem.ExecuteTasks(remoteTasksResponse, services);
                    }
                    catch (SvmApiException ex)
                    {
                        DaemonLogger.Log.ApiFailedDuringTasks(ex);
                    }
                    finally
                    {
                        // Saves in every case, so the poll timestamps persist even when the API
                        // call fails or task execution throws.
                        config.Save();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                DaemonLogger.Log.Trace(nameof(ServiceMain) + " canceled");
            }
            catch (Exception ex)
            {
                DaemonLogger.Log.UnhandledException(ex, true);
                throw;
            }
        }

        void CheckConfigurationDetails(IDaemonConfig config)
        {
            // WSUS needs a server URI, and Intune needs a client id, tenant id and secret that are
            // all non-empty. Any other distribution system passes without checks.
            switch (config.DistributionTo)
            {
                case DistributionSystem.WSUS:
                    if(config.WsusServerUri == null)
                        throw new Exception("WSUS connection details are not configured.");
                    break;
                case DistributionSystem.Intune:
                    if (string.IsNullOrEmpty(config.ClientId) || string.IsNullOrEmpty(config.TenantId) || string.IsNullOrEmpty(config.ClientSecret))
                        throw new Exception("Intune connection details are not configured.");
                    break;
                default:
                    break;
            }
        }

        async Task NextPoll(IDaemonConfig config)
        {
            // An override period replaces the configured one. Example: a 5-minute period, last
            // polled at 10:00 and now 10:02, gives a 3-minute wait. If the next poll time has
            // already passed, the method returns at once.
            var pollDelay = config.SvmPollPeriodOverride ?? config.SvmPollPeriod;
            var nextPoll = config.SvmLastPolled + pollDelay;
            var now = DateTimeOffset.UtcNow;

            if (nextPoll > now)
            {
                try
                {
                    // Both a stop and PollTasksNow cancel this token. Either one simply ends the
                    // wait, and the caller then checks the stop token itself.
                    await Task.Delay(nextPoll - now, _cancelPollDelay!.Token);
                }
                catch (OperationCanceledException)
                {
                    // resume
                }
            }
        }
    }
}
