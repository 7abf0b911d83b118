/*
 * Starts the plug-in. The constructor reads the host's log, operation, notification and view
 * services from PluginContext and builds the plug-in's services in dependency order, passing
 * earlier ones (config, integration, delivery edit and observers) into later ones. Each service
 * given to Add is pushed on a stack as it is made. Dispose pops that stack, so services that were
 * handed others are disposed before them.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.LogisticsConnectorPlugin.Services;

namespace Resto.Front.Api.LogisticsConnectorPlugin
{
    /// <summary>
    /// The class the host creates to start the plug-in. It creates every service with the host's
    /// objects from PluginContext and disposes them in reverse order.
    /// </summary>
    public sealed class LogisticsConnectorPlugin : IFrontPlugin
    {
        private readonly Stack<IDisposable> services = new Stack<IDisposable>();

        public LogisticsConnectorPlugin()
        {
            var log = PluginContext.Log;
            var operations = PluginContext.Operations;
            var notifications = PluginContext.Notifications;
            var viewManager = PluginContext.ViewManager;
            log.Info($"{nameof(LogisticsConnectorPlugin)}: Starting...");

            var configService = new ConfigService(log);
            new CloudApiConnectionStatusService(operations, log);
            var integrationService = Add(new IntegrationService(log, operations));
            Add(new PersonalSessionService(PluginContext.Licensing, integrationService, operations, notifications, configService, log));
            Add(new BannerService(viewManager, operations, notifications, configService, integrationService, log));
            // Add returns the same instance it stacked, so a service can be registered and used in
            // one expression, as Start is here.
            Add(new MetricsService(configService, log)).Start();
            var deliveryEditService = Add(new DeliveryEditService(operations, notifications, log));
            var deliveryObserver = Add(new DeliveryFrontObserverService(operations, notifications, log));
            var rideObserverService = Add(new RideObserverService(operations, notifications, log));
            // RideManager receives the delivery edit service, both observers and the integration
            // service built above. It is pushed after them and therefore popped and disposed
            // before them.
            Add(new RideManager(operations, deliveryObserver, rideObserverService, integrationService, deliveryEditService, configService, log, new CloudApiClientWrapper()));
            Add(new CourierOrdersService(viewManager, integrationService, operations, log));

            log.Info($"{nameof(LogisticsConnectorPlugin)}: Started.");
        }

        private T Add<T>(T service) where T : IDisposable
        {
            services.Push(service);
            return service;
        }

        public void Dispose()
        {
            while (services.Count > 0)
                services.Pop().Dispose();
            PluginContext.Log.Info($"{nameof(LogisticsConnectorPlugin)}: Stopped.");
        }
    }
}
