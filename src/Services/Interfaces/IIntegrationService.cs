using System;
using System.Threading.Tasks;
using iikoTransport.EmployeesService.Contracts.FrontPlugin;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces
{
    /// <summary>
    /// Сервис систем доставки, полученных из облака.
    /// </summary>
    internal interface IIntegrationService
    {
        /// <summary>Событие, срабатывающее после каждого обновления списка систем доставки.</summary>
        event EventHandler EcsUpdated;
        /// <summary>Событие, срабатывающее для каждой новой, изменённой или удалённой системы доставки.</summary>
        event EventHandler<EcsChangedEventArgs> EcsChanged;

        Task UpdateEcsListAsync();

        bool IsActive(string ecsName);

        T TryGetIntegration<T>(string ecsName) where T : BaseEcsSystem;
    }
}

namespace Resto.Front.Api.LogisticsConnectorPlugin.Services
{
    /// <summary>
    /// OldValue is null for a new system, NewValue is null for a system that left the list.
    /// </summary>
    internal class EcsChangedEventArgs : EventArgs
    {
        public string EcsName { get; }
        public BaseEcsSystem OldValue { get; }
        public BaseEcsSystem NewValue { get; }

        public EcsChangedEventArgs(string ecsName, BaseEcsSystem oldValue, BaseEcsSystem newValue)
        {
            EcsName = ecsName;
            OldValue = oldValue;
            NewValue = newValue;
        }
    }
}
