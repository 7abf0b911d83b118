using iikoTransport.EmployeesService.Contracts.FrontPlugin;
using Resto.Front.Api.LogisticsConnectorPlugin.Resources;
using Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Services
{
    /// <summary>
    /// Polls the cloud for the external courier service list and raises EcsChanged for each service
    /// that is new, changed or gone; the first poll starts one minute after construction.
    /// </summary>
    internal partial class IntegrationService
    {
        public event EventHandler<EcsChangedEventArgs> EcsChanged;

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

        private void UpdateEcsSystems(IEnumerable<BaseEcsSystem> ecsSystems)
        {
            List<EcsChangedEventArgs> changes = new List<EcsChangedEventArgs>();
            HashSet<string> updatedKeys = new HashSet<string>();
            foreach (BaseEcsSystem ecs in ecsSystems)
            {
                // The dictionary key is the type name without the "EcsSystem" suffix, so a type
                // named OneSyncEcsSystem is stored under "OneSync".
                string ecsName = ecs.GetType().Name.Replace("EcsSystem", "");
                updatedKeys.Add(ecsName);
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

            // Keys is a snapshot, so removing entries inside this loop is allowed. Systems
            // absent from the response are dropped, each raising a change with NewValue null.
            foreach (var key in EcsSystems.Keys)
            {
                if (!updatedKeys.Contains(key) && EcsSystems.TryRemove(key, out var removed))
                {
                    changes.Add(new EcsChangedEventArgs(key, removed, null));
                }
            }

            // Events fire only after every entry is stored, so handlers see the whole updated
            // list.
            foreach (var change in changes)
            {
                log.Info($"{nameof(IIntegrationService)}: ECS '{change.EcsName}' changed.");
                EcsChanged?.Invoke(this, change);
            }
        }
    }
}
