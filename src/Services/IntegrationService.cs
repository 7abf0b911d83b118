/*
 * Fetches the list of delivery systems (ECS) from the cloud API, deserializes it with
 * EcsSystemConverter and hands the entries to UpdateEcsSystems, which keeps them keyed by name in
 * EcsSystems. The constructor starts RunUpdateLoopAsync with a token that Dispose cancels, and
 * outside callers can also force a refresh through UpdateEcsListAsync. A semaphore lets only one
 * refresh run at a time. EcsUpdated is raised only after a refresh that got a list and stored it
 * without throwing. Readers use TryGetIntegration and IsActive to look up a system by its name.
 */
using Newtonsoft.Json;
using Resto.Front.Api.CloudApi.Client;
using Resto.Front.Api.LogisticsConnectorPlugin.Converters;
using Resto.Front.Api.LogisticsConnectorPlugin.Resources;
using Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces;
using Resto.Front.Api.UI;
using iikoTransport.EmployeesService.Contracts.FrontPlugin;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Services
{
    /// <summary>
    /// Сервис, который отвечает за взаимодействие с системами доставки
    /// </summary>
    internal partial class IntegrationService : IIntegrationService, IDisposable
    {
        private static readonly TimeSpan IntervalBetweenUpdates = TimeSpan.FromMinutes(10);

        private static readonly TimeSpan InitialUpdateDelay = TimeSpan.FromSeconds(60);

        private readonly CancellationTokenSource cancellationTokenSource;

        private readonly ILog log;

        private readonly IOperationService operationService;

        /// <summary>
        /// Initial and maximum count are both 1, so a second UpdateEcsListAsync caller waits for
        /// the running refresh to finish rather than skipping its own.
        /// </summary>
        private readonly SemaphoreSlim updateEcsListSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// EcsUpdated is invoked inside this lock, so two refreshes that finish close together
        /// notify their handlers one after the other, not at the same time.
        /// </summary>
        private readonly object eventLock = new object();

        public const string ECS_ONESYNC_NAME = "OneSync";
        public const string YANDEX_NAME = "Yandex";

        public event EventHandler EcsUpdated;

        /// <summary>
        /// Keyed by system name, for example ECS_ONESYNC_NAME. The concurrent dictionary lets
        /// readers such as IsActive look up entries while a refresh replaces them.
        /// </summary>
        private ConcurrentDictionary<string, BaseEcsSystem> EcsSystems { get; } = new ConcurrentDictionary<string, BaseEcsSystem>();

        public IntegrationService(ILog log, IOperationService operationService)
        {
            this.log = log;
            this.operationService = operationService;
            cancellationTokenSource = new CancellationTokenSource();

            // Not awaited, so the constructor returns at once while the loop keeps running until
            // Dispose cancels the token.
            RunUpdateLoopAsync(cancellationTokenSource.Token);

            log.Info("IntegrationService: Initialized.");
        }

        /// <summary>
        /// Обновляет список систем доставки и проверяет, что он валиден
        /// </summary>
        public async Task UpdateEcsListAsync()
        {
            // The wait happens before the try block, so the finally block releases only a
            // semaphore slot this call actually took.
            await updateEcsListSemaphore.WaitAsync();
            try
            {
                log.Info("IntegrationService is calling GetEcsList() from iikoTransportClient.");
                CloudApiClient cloudApiClient = new CloudApiClient();
                // Call is synchronous, so it runs on the thread pool to keep the caller's thread
                // free. There is no request body, and the call has a 30-second timeout.
                GetEcsListResponse response = await Task.Run(() =>
                {
                    return cloudApiClient.Call<object, GetEcsListResponse>(
                        "PluginsEmployees/GetEcsList",
                        null,
                        new CallSettings(null, TimeSpan.FromSeconds(30)),
                        EcsListResponseParser);
                });

                // A null response or a missing EcsInfo ends the refresh without touching the
                // stored systems or raising EcsUpdated. An empty array passes this check and goes
                // on to UpdateEcsSystems.
                if (response?.EcsInfo == null)
                {
                    log.Warn("GetEcsList() returned an empty or invalid response.");
                    return;
                }

                log.Info($"Call to GetEcsList() is successful. Plugin received {response.EcsInfo.Length} ECSs.");

                UpdateEcsSystems(response.EcsInfo);
            }
            catch (ExchangeDisabledException e)
            {
                log.Error("Exchange with iikoTransport disabled.", e);
                // The exception is rethrown so the caller sees it. The finally block still
                // releases the semaphore, and EcsUpdated is not raised.
                throw;
            }
            catch (Exception e)
            {
                log.Error("Failed to GetEcsList() from iikoTransportClient", e);
                throw;
            }
            finally
            {
                updateEcsListSemaphore.Release();
            }

            // This point is reached only on the success path and after the semaphore has been
            // released.
            lock (eventLock)
            {
                EcsUpdated?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Проверяет, что система доставки с переданным ключом активна
        /// </summary>
        /// <param name="ecsName">Ключ системы доставки</param>
        public bool IsActive(string ecsName) => TryGetIntegration<BaseEcsSystem>(ecsName)?.IsActive ?? false;

        /// <summary>
        /// Получает систему доставки с переданным ключом
        /// </summary>
        /// <typeparam name="T">Тип системы доставки</typeparam>
        /// <param name="ecsName">Ключ системы доставки</param>
        public T TryGetIntegration<T>(string ecsName) where T : BaseEcsSystem
        {
            // An unknown name returns null. If the stored system is not a T, the cast throws
            // InvalidCastException. A null name makes ConcurrentDictionary throw
            // ArgumentNullException.
            if (!EcsSystems.TryGetValue(ecsName, out BaseEcsSystem integration))
            {
                return null;
            }

            return (T)integration;
        }

        /// <summary>
        /// Разбирает ответ GetEcsList с помощью конвертера систем доставки.
        /// </summary>
        private GetEcsListResponse EcsListResponseParser(string json)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings();

            // Fresh settings are built for each call, with EcsSystemConverter registered so it
            // takes part in deserializing GetEcsListResponse.
            settings.Converters.Add(new EcsSystemConverter());

            return JsonConvert.DeserializeObject<GetEcsListResponse>(json, settings);
        }

        /// <summary>
        /// Освобождает ресурсы, используемые IntegrationService, и останавливает цикл обновления.
        /// </summary>
        public void Dispose()
        {
            // Cancellation comes first so the update loop sees the request before the token source
            // and semaphore are disposed.
            cancellationTokenSource?.Cancel();
            cancellationTokenSource?.Dispose();
            updateEcsListSemaphore?.Dispose();
        }
    }
}
