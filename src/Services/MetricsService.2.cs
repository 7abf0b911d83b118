using Resto.Front.Api.CloudApi.Client;
using Resto.Front.Api.LogisticsConnectorPlugin.Data.Metrics.DataContracts;
using Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IConfigService = Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces.IConfigService;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Services
{
    /// <summary>
    /// Sends stored daily usage metrics once a day at a configured offset after midnight, and
    /// removes each day from the config once the server accepts it.
    /// </summary>
    internal class MetricsService : IMetricsService, IDisposable
    {
        private const string SendMetricsRoute = "api/internal/onesync/banner-clicks";

        private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(60);

        private readonly IConfigService configService;
        private readonly ILog log;
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        private readonly CloudApiClient cloudApiClient = new CloudApiClient();

        public MetricsService(IConfigService configService, ILog log)
        {
            this.configService = configService;
            this.log = log;
        }

        public void Start() => RunAsync(cts.Token);

        private async Task RunAsync(CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(InitialDelay, cts.Token);
                bool hasPending;
                // MetricsHistory is shared with other writers, so every read and change of it
                // takes ConfigService.SyncRoot.
                lock (ConfigService.SyncRoot)
                    hasPending = configService.Config.MetricsHistory.Any(m => m.Date < DateTime.Today);
                if (hasPending)
                {
                    log.Info("MetricsService: Found unsent metrics from previous days. Sending immediately...");
                    await SendPendingAsync(cancellationToken);
                }
                while (!cancellationToken.IsCancellationRequested)
                {
                    // With an offset of 90 the send is at 01:30 today, or at 01:30 tomorrow if
                    // that time has already passed.
                    var scheduledTime = DateTime.Today.AddMinutes(configService.Config.MetricsSendOffsetMinutes);
                    if (DateTime.Now >= scheduledTime)
                        scheduledTime = scheduledTime.AddDays(1);

                    var delay = scheduledTime - DateTime.Now;
                    // Guards against a negative delay if the clock moves between the two reads,
                    // since Task.Delay throws for negative spans other than infinite.
                    if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;

                    log.Info($"MetricsService: Next send scheduled at {scheduledTime:HH:mm} (in {delay.TotalMinutes:F0} min).");
                    await Task.Delay(delay, cancellationToken);
                    await SendPendingAsync(cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                log.Info("MetricsService: Stopped.");
            }
            catch (Exception ex)
            {
                log.Error("MetricsService: Unexpected error.", ex);
            }
        }
        private async Task SendPendingAsync(CancellationToken cancellationToken)
        {
            System.Collections.Generic.List<Data.Metrics.UserMetrics> pending;
            lock (ConfigService.SyncRoot)
            {
                // A snapshot taken under the lock, so the slow network sends below run without
                // holding it.
                pending = configService.Config.MetricsHistory
                    .Where(m => m.Date < DateTime.Today)
                    .ToList();
            }
            if (!pending.Any())
            {
                log.Info("MetricsService: Nothing to send.");
                return;
            }
            log.Info($"MetricsService: Sending {pending.Count} day(s) of metrics...");
            var sent = new System.Collections.Generic.List<Data.Metrics.UserMetrics>();
            foreach (var metrics in pending)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;
                // A failed day stays in history and is retried at the next scheduled send.
                if (await SendAsync(metrics))
                    sent.Add(metrics);
            }
            if (sent.Any())
            {
                lock (ConfigService.SyncRoot)
                {
                    // Removes by reference the same objects read into the snapshot, and saves only
                    // when at least one day was accepted.
                    sent.ForEach(m => configService.Config.MetricsHistory.Remove(m));
                    configService.SaveConfig();
                }
                log.Info($"MetricsService: Sent and removed {sent.Count} day(s) from history.");
            }
        }
        private async Task<bool> SendAsync(Data.Metrics.UserMetrics metrics)
        {
            // Used only in log messages.
            var dateStr = metrics.Date.ToString("dd.MM.yyyy");
            try
            {
                log.Info($"MetricsService: Sending metrics for {dateStr}...");
                var request = new SendMetricsRequest(
                    metrics.Date,
                    metrics.CrmId,
                    metrics.Data.ToList()
                );
                var response = await Task.Run(() =>
                    cloudApiClient.CallWeb<SendMetricsRequest, SendMetricsResponse>(
                        SendMetricsRoute,
                        request));
                if (response.Success)
                {
                    log.Info($"MetricsService: Metrics for {dateStr} sent successfully.");
                    return true;
                }
                log.Error($"MetricsService: Failed to send metrics for {dateStr}: {response.ErrorMessage}");
                return false;
            }
            catch (Exception ex)
            {
                log.Error($"MetricsService: Failed to send metrics for {dateStr}.", ex);
                return false;
            }
        }
        public void Dispose()
        {
            cts.Cancel();
            cts.Dispose();
        }
    }
}
