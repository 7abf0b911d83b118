/*
 * Sends the daily click metrics stored in configService.Config.MetricsHistory to a cloud endpoint,
 * one request per day. After Start, it waits 60 seconds and sends any days before today at once.
 * It then repeats a send every day at midnight plus MetricsSendOffsetMinutes. A day is removed
 * from the history and the config saved only after its send succeeds, so failed days stay and are
 * tried again on the next run. Every read or write of the history happens under
 * ConfigService.SyncRoot. Dispose cancels the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Resto.Front.Api.CloudApi.Client;
using Resto.Front.Api.LogisticsConnectorPlugin.Data.Metrics;
using Resto.Front.Api.LogisticsConnectorPlugin.Data.Metrics.DataContracts;
using Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Services
{
    /// <summary>
    /// Фоновый сервис отправки метрик кликов.
    /// Каждый день в настроенное время отправляет накопленные за предыдущие дни метрики
    /// и удаляет успешно отправленные из истории.
    /// </summary>
    internal class MetricsService : IMetricsService, IDisposable
    {
        #region Fields

        private const string SendMetricsRoute = "api/internal/onesync/banner-clicks";

        private readonly IConfigService configService;

        private readonly ILog log;

        private readonly CancellationTokenSource cts = new CancellationTokenSource();

        /// <summary>
        /// A single client is reused for every send this service makes.
        /// </summary>
        private readonly CloudApiClient cloudApiClient = new CloudApiClient();

        #endregion

        #region Constructor

        /// <summary>
        /// Создает экземпляр MetricsService.
        /// </summary>
        /// <param name="configService">Сервис конфигурации с историей метрик.</param>
        /// <param name="log">Сервис логирования.</param>
        public MetricsService(IConfigService configService, ILog log)
        {
            this.configService = configService;
            this.log = log;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Запускает цикл сбора и отправки метрик в фоне.
        /// </summary>
        public void Start()
        {
            // The task is discarded, so RunAsync catches its own exceptions and turns them into
            // log entries.
            _ = RunAsync(cts.Token);
        }

        #endregion

        #region Private methods

        async Task RunAsync(CancellationToken cancellationToken)
        {
            try
            {
                // This is the same token that Start passed in, so a Dispose during the startup
                // wait ends up in the OperationCanceledException branch.
                await Task.Delay(InitialDelay, cts.Token);

                bool hasUnsent;
                lock (ConfigService.SyncRoot)
                {
                    // Only days before today count, because today's entry may still be collecting
                    // clicks.
                    hasUnsent = configService.Config.MetricsHistory.Any(m => m.Date < DateTime.Today);
                }

                // Отправляем метрики с предыдущих дней (если есть)
                if (hasUnsent)
                {
                    log.Info("MetricsService: Found unsent metrics from previous days. Sending immediately...");
                    await SendPendingAsync(cancellationToken);
                }

                while (!cancellationToken.IsCancellationRequested)
                {
                    DateTime now = DateTime.Now;
                    // The offset is read again on every pass, so a changed setting applies from
                    // the next cycle. Example with offset 90: the trigger is 01:30. At 10:00 the
                    // next run is tomorrow at 01:30, about 15.5 hours away. At 00:45 it is today
                    // at 01:30, 45 minutes away.
                    DateTime todayTrigger = DateTime.Today.AddMinutes(configService.Config.MetricsSendOffsetMinutes);
                    DateTime nextRun = now < todayTrigger
                        ? todayTrigger
                        : todayTrigger.AddDays(1);

                    // The delay is computed from a new Now and clamped at zero, because Task.Delay
                    // throws ArgumentOutOfRangeException for negative spans other than minus one
                    // millisecond.
                    TimeSpan delay = nextRun - DateTime.Now;
                    if (delay < TimeSpan.Zero)
                    {
                        delay = TimeSpan.Zero;
                    }

                    log.Info($"MetricsService: Next send scheduled at {nextRun:HH:mm} (in {delay.TotalMinutes:F0} min).");

                    // Ждем наступления запланированного времени
                    await Task.Delay(delay, cancellationToken);

                    // Отправляем метрики с предыдущих дней (если есть)
                    await SendPendingAsync(cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                log.Info("MetricsService: Stopped.");
            }
            catch (Exception ex)
            {
                // Any other exception ends the loop for good, and no more sends happen until a new
                // service is started.
                log.Error("MetricsService: Unexpected error.", ex);
            }
        }

        async Task SendPendingAsync(CancellationToken cancellationToken)
        {
            List<UserMetrics> pending;
            lock (ConfigService.SyncRoot)
            {
                // The pending days are copied into a list under the lock, so the network calls
                // below run without holding SyncRoot.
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

            List<UserMetrics> sent = new List<UserMetrics>();

            foreach (UserMetrics metrics in pending)
            {
                // Cancellation is checked only between days. Days already sent are still removed
                // below.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // Days are sent one after another. A failed day is left out of the sent list but
                // does not stop the rest.
                if (await SendAsync(metrics))
                {
                    sent.Add(metrics);
                }
            }

            if (sent.Any())
            {
                lock (ConfigService.SyncRoot)
                {
                    // The removal and the save happen under one lock, so the saved config already
                    // has the sent days removed.
                    sent.ForEach(m => configService.Config.MetricsHistory.Remove(m));
                    configService.SaveConfig();
                }

                log.Info($"MetricsService: Sent and removed {sent.Count} day(s) from history.");
            }
        }

        async Task<bool> SendAsync(UserMetrics metrics)
        {
            // The date appears only in log messages, in day.month.year form.
            string dateStr = metrics.Date.ToString("dd.MM.yyyy");
            try
            {
                log.Info("MetricsService: Sending metrics for " + dateStr + "...");

                SendMetricsRequest request = new SendMetricsRequest(
                    metrics.Date,
                    metrics.CrmId,
                    metrics.Data.ToList()
                );

                // CallWeb is synchronous and runs on the thread pool. Both trailing arguments are
                // passed as null.
                SendMetricsResponse response = await Task.Run(() =>
                    cloudApiClient.CallWeb<SendMetricsRequest, SendMetricsResponse>(
                        SendMetricsRoute,
                        request,
                        null,
                        null)
                );

                // A null response throws here and is caught below, which counts the day as not
                // sent.
                if (response.Success)
                {
                    log.Info("MetricsService: Metrics for " + dateStr + " sent successfully.");
                    return true;
                }

                log.Error("MetricsService: Failed to send metrics for " + dateStr + ": " + response.ErrorMessage);
                return false;
            }
            catch (Exception ex)
            {
                log.Error("MetricsService: Failed to send metrics for " + dateStr + ".", ex);
                return false;
            }
        }

        #endregion

        #region IDisposable
        /// <summary>
        /// Останавливает цикл отправки метрик.
        /// </summary>
        public void Dispose()
        {
            // Cancelling wakes any pending Task.Delay, so RunAsync logs that it stopped.
            cts.Cancel();
            cts.Dispose();
        }

        #endregion IDisposable

        #region Constants

        /// <summary>
        /// Startup wait before the first check for days that were not sent.
        /// </summary>
        private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(60);

        #endregion
    }
}
