// Plays the host program's part with the stand-ins of stubs/: creates the in-memory host and the
// cloud, fills PluginContext, starts the plug-in through its start class, waits for Enter or the
// end of input, and disposes it. The plug-in's log goes to the console.
using System;
using System.IO;
using iikoTransport.EmployeesService.Contracts.FrontPlugin.OneSync;
using Resto.Front.Api;
using Resto.Front.Api.CloudApi.Client;
using Resto.Front.Api.LogisticsConnectorPlugin;
using Stubs;

namespace Example
{
    internal static class Program
    {
        /// <summary>
        /// The first argument is the configs folder, "configs" by default.
        /// </summary>
        private static void Main(string[] args)
        {
            var configsDirectory = Path.GetFullPath(args.Length > 0 ? args[0] : "configs");
            Directory.CreateDirectory(configsDirectory);

            var viewManager = new InMemoryViewManager();
            var host = new InMemoryHost(viewManager);
            host.CurrentUser = host.AddUser("Operator");
            host.AddUser("Courier service", "ecs_service_courier");

            var cloud = new InMemoryCloud(host);
            cloud.EcsSystems.Add(new OneSyncEcsSystem { Id = Guid.NewGuid(), IsActive = true });
            CloudApiClient.Cloud = cloud;

            PluginContext.Log = new InMemoryLog(writeToConsole: true);
            PluginContext.Operations = host;
            PluginContext.Notifications = host;
            PluginContext.Licensing = new RefusingLicensingService();
            PluginContext.ViewManager = viewManager;
            PluginContext.Integration = new PluginIntegration(configsDirectory);

            using (new LogisticsConnectorPlugin())
            {
                Console.WriteLine("The plug-in runs. Press Enter to stop it.");
                Console.ReadLine();
            }
        }
    }
}
