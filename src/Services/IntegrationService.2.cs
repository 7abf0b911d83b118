using iikoTransport.EmployeesService.Contracts.FrontPlugin;
using Newtonsoft.Json;
using Resto.Front.Api.CloudApi.Client;
using Resto.Front.Api.LogisticsConnectorPlugin.Converters;
using Resto.Front.Api.LogisticsConnectorPlugin.Resources;
using Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Services
{
    /// <summary>
    /// Polls the cloud for the external courier service list and raises EcsChanged for each service
    /// that is new or whose state changed; the first poll starts one minute after construction.
    /// </summary>
    internal class IntegrationService : IIntegrationService, IDisposable
    {
        public const string ECS_ONESYNC_NAME = "OneSync";

        public const string YANDEX_NAME = "Yandex";

        private readonly CancellationTokenSource cancellationTokenSource;

        private readonly ILog log;

        private readonly IOperationService operationService;
        public event EventHandler<EcsChangedEventArgs> EcsChanged;
        private ConcurrentDictionary<string, BaseEcsSystem> EcsSystems { get; } = new ConcurrentDictionary<string, BaseEcsSystem>();

        private readonly SemaphoreSlim updateEcsListSemaphore = new SemaphoreSlim(1, 1);

        private static readonly TimeSpan IntervalBetweenUpdates = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan InitialUpdateDelay = TimeSpan.FromSeconds(60);

        public IntegrationService(ILog log, IOperationService operationService)
        {
            this.log = log;
            this.operationService = operationService;
            cancellationTokenSource = new CancellationTokenSource();
            // Not awaited on purpose so the constructor returns at once; cancellation is ended
            // through Dispose, and the delays then throw out of the loop.
            RunUpdateLoopAsync(cancellationTokenSource.Token);
            log.Info("IntegrationService: Initialized.");
        }

        private async Task RunUpdateLoopAsync(CancellationToken cancellationToken)
        {
            // A cancelled token makes this delay throw, which ends the loop without running the
            // catch below.
            await Task.Delay(InitialUpdateDelay, cancellationToken);
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await UpdateEcsListAsync();
                }
                catch (Exception ex)
                {
                    // A failed poll is logged and shown to the user, but the loop keeps going and
                    // retries after the normal interval.
                    log.Error(ex.Message, ex);
                    operationService.AddErrorMessage(LogisticsConnectorLocalResource.IikoTransportGetEcsListErrorMessage, LogisticsConnectorLocalResource.ExternalCourierServices, null);
                }
                await Task.Delay(IntervalBetweenUpdates, cancellationToken);
            }
        }

        public async Task UpdateEcsListAsync()
        {
            // Serializes the timer loop and on-demand callers, so two refreshes never interleave
            // their AddOrUpdate calls and change lists.
            await updateEcsListSemaphore.WaitAsync();
            try
            {
                log.Info("IntegrationService is calling GetEcsList() from iikoTransportClient.");
                var cloudApiClient = new CloudApiClient();
                // The blocking cloud call runs on a pool thread with a 30 second timeout; the
                // custom parser maps each entry to its concrete BaseEcsSystem subtype.
                GetEcsListResponse getEcsListResponse = await Task.Run(() => cloudApiClient.Call<object, GetEcsListResponse>("PluginsEmployees/GetEcsList", null, new CallSettings(null, TimeSpan.FromSeconds(30)), EcsListResponseParser));
                log.Info($"Call to GetEcsList() is successful. Plugin received {getEcsListResponse.EcsInfo.Length} ECSs.");
                UpdateEcsSystems(getEcsListResponse.EcsInfo);
            }
            catch (ExchangeDisabledException ex)
            {
                log.Error("Exchange with iikoTransport disabled.", ex);
                throw;
            }
            catch (Exception ex2)
            {
                log.Error("Failed to GetEcsList() from iikoTransportClient", ex2);
                throw;
            }
            finally
            {
                updateEcsListSemaphore.Release();
            }
        }

        /// <summary>
        /// An unknown name, or one not fetched yet, counts as inactive.
        /// </summary>
        public bool IsActive(string ecsName) => TryGetIntegration<BaseEcsSystem>(ecsName)?.IsActive ?? false;

        public T TryGetIntegration<T>(string ecsName) where T : BaseEcsSystem
        {
            if (!EcsSystems.TryGetValue(ecsName, out var value))
            {
                return null;
            }
            // Throws InvalidCastException if the stored instance is not a T.
            return (T)(object)value;
        }
        
        private void UpdateEcsSystems(IEnumerable<BaseEcsSystem> ecsSystems)
        {
            List<EcsChangedEventArgs> changes = new List<EcsChangedEventArgs>();
            foreach (BaseEcsSystem ecs in ecsSystems)
            {
                // The dictionary key is the type name without the "EcsSystem" suffix, so a type
                // named OneSyncEcsSystem is stored under "OneSync".
                string ecsName = ecs.GetType().Name.Replace("EcsSystem", "");
                EcsSystems.AddOrUpdate(ecsName,
                    _ => { changes.Add(new EcsChangedEventArgs(ecsName, null, ecs)); return ecs; },
                    (key, oldValue) =>
                    {
                        // Only these three properties count as a change; other differing fields
                        // replace the stored value without raising an event.
                        if (oldValue.IsActive != ecs.IsActive ||
                        oldValue.EcsMode != ecs.EcsMode ||
                        oldValue.CourierCallMode != ecs.CourierCallMode)
                            changes.Add(new EcsChangedEventArgs(key, oldValue, ecs));
                        return ecs;
                    });
            }
            // Events fire only after every entry is stored, so handlers see the whole updated
            // list. Services missing from the response are never removed.
            foreach (var change in changes)
            {
                log.Info($"{nameof(IIntegrationService)}: ECS '{change.EcsName}' changed.");
                EcsChanged?.Invoke(this, change);
            }
        }

        private GetEcsListResponse EcsListResponseParser(string json)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.Converters.Add(new EcsSystemConverter());
            return JsonConvert.DeserializeObject<GetEcsListResponse>(json, settings);
        }

        public void Dispose()
        {
            cancellationTokenSource?.Cancel();
            cancellationTokenSource?.Dispose();
            updateEcsListSemaphore?.Dispose();
        }
    }
}
