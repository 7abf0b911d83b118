/*
 * Keeps a Cloud API connection flag in step with the "CloudApiConnectionStatus" external
 * notifications, which the constructor subscribes to. IsConnected returns the last known state.
 */
using System;
using Resto.Front.Api.CloudApi.Client.Contracts;
using Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Services
{
    /// <summary>
    /// Отслеживает статус подключения к Cloud Api.
    /// </summary>
    internal class CloudApiConnectionStatusService : ICloudApiConnectionStatusService
    {
        /// <summary>
        /// Starts false, so IsConnected reports false until the first "Alive" message arrives.
        /// </summary>
        private bool _isCloudApiConnected;
        
        private readonly ILog log;

        public CloudApiConnectionStatusService(IOperationService operationsService, ILog log)
        {
            this.log = log;
            operationsService.GetExternalNotificationSubscription("CloudApiConnectionStatus")
                             .Subscribe(OnExternalNotificationSubscription);
        }

        public bool IsConnected()
        {
            return _isCloudApiConnected;
        }

        private void OnExternalNotificationSubscription(string message)
        {
            switch (message)
            {
                // Logging happens only when the state changes, so repeated Alive or Inactive
                // messages stay silent.
                case "Alive":
                    if (!_isCloudApiConnected)
                        log.Info($"Cloud api connection status is {CloudApiConnectionStatus.Alive}.");
                    _isCloudApiConnected = true;
                    break;
                case "Inactive":
                    if (_isCloudApiConnected)
                        log.Info($"Cloud api connection status is {CloudApiConnectionStatus.Inactive}.");
                    _isCloudApiConnected = false;
                    break;
                // Unrecognised messages are logged as errors and leave the flag unchanged.
                default:
                    log.Error($"Unknown status of Cloud api connection status - \"{message}\".");
                    break;
            }
        }
    }
}
