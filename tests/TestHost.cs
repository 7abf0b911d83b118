/*
 * Builds a fake front-office environment for each test. The constructor makes a temporary configs
 * folder, an in-memory host with two users and a cloud over that host, then installs them all into
 * the static PluginContext and CloudApiClient.Cloud. Start creates the plug-in against that
 * context, and Stop and Dispose tear it down and delete the folder. Because the context is static
 * and shared, the assembly turns off parallel test runs. Helpers write and read the metrics
 * history in a config file and poll the captured log to wait for the plug-in's background work.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Threading;
using iikoTransport.EmployeesService.Contracts.FrontPlugin.OneSync;
using Resto.Front.Api;
using Resto.Front.Api.CloudApi.Client;
using Resto.Front.Api.Data.Orders;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LogisticsConnectorPlugin.Tests
{
    /// <summary>
    /// Plays the host for one test, as the example does: the in-memory host, its view manager and
    /// log, the cloud and a configs folder, filled into PluginContext.
    /// </summary>
    internal sealed class TestHost : IDisposable
    {
        public InMemoryViewManager ViewManager { get; } = new InMemoryViewManager();
        public InMemoryLog Log { get; } = new InMemoryLog();
        public InMemoryHost Host { get; }
        public InMemoryCloud Cloud { get; }
        /// <summary>
        /// The GUID in "N" format (32 hex digits, no hyphens) gives each host its own folder, so
        /// tests never share a config file.
        /// </summary>
        public string ConfigsDirectory { get; } = Path.Combine(Path.GetTempPath(), "plugin-tests-" + Guid.NewGuid().ToString("N"));
        public OneSyncEcsSystem OneSync { get; } = new OneSyncEcsSystem { Id = Guid.NewGuid(), IsActive = true };
        public User Courier { get; }
        private IDisposable plugin;

        public TestHost()
        {
            Directory.CreateDirectory(ConfigsDirectory);
            Host = new InMemoryHost(ViewManager);
            Host.CurrentUser = Host.AddUser("Оператор");
            Courier = Host.AddUser("Служба курьеров", "ecs_service_courier");
            Cloud = new InMemoryCloud(Host);
            // These are static, so the most recently constructed TestHost replaces the cloud and
            // context of any earlier one.
            CloudApiClient.Cloud = Cloud;
            PluginContext.Log = Log;
            PluginContext.Operations = Host;
            PluginContext.Notifications = Host;
            PluginContext.Licensing = new RefusingLicensingService();
            PluginContext.ViewManager = ViewManager;
            // The integration points the plug-in at this folder, which makes ConfigPath the config
            // file that tests prepare and inspect.
            PluginContext.Integration = new PluginIntegration(ConfigsDirectory);
        }

        public string ConfigPath => Path.Combine(ConfigsDirectory, "config.xml");

        public TestHost Start()
        {
            // Created only after the constructor has filled PluginContext and
            // CloudApiClient.Cloud.
            plugin = new Resto.Front.Api.LogisticsConnectorPlugin.LogisticsConnectorPlugin();
            return this;
        }

        public void Stop()
        {
            // The null-conditional call lets Stop run more than once, so Dispose can still call it
            // after an explicit Stop.
            plugin?.Dispose();
            plugin = null;
        }

        /// <summary>
        /// Opens a cafe session, which makes the plug-in fetch the courier services, and waits until
        /// the update has been handled.
        /// </summary>
        public void UpdateEcsList()
        {
            // Lines are counted before the session opens, so the wait passes only on a new line.
            // With 2 matches beforehand, it waits for a third.
            var handled = LogCount("PersonalSessionService: Trying ");
            Host.OpenCafeSession(DateTime.Now);
            Wait.Until(() => LogCount("PersonalSessionService: Trying ") > handled);
        }

        /// <summary>
        /// OneSync active in the cloud's list and fetched by the plug-in.
        /// </summary>
        public TestHost WithOneSync()
        {
            // The system is added before the session opens, so it is already in the list that the
            // triggered fetch reads.
            Cloud.EcsSystems.Add(OneSync);
            UpdateEcsList();
            return this;
        }

        public DeliveryOrder AddDelivery(int number, DeliveryStatus status = DeliveryStatus.New) =>
            Host.AddDeliveryOrder(new DeliveryOrder { Number = number, DeliveryStatus = status });

        /// <summary>
        /// A config whose history holds the days, each with three clicks of one user.
        /// </summary>
        public static void WriteConfigDays(string configPath, int crmId, params DateTime[] days) =>
            new XElement("Config", new XElement("MetricsHistory", days.Select(day => new XElement("UserMetrics",
                new XElement("Date", day), new XElement("CrmId", crmId),
                new XElement("Data", new XElement("UserData", new XElement("UserId", Guid.NewGuid()), new XElement("Clicks", 3))))))).Save(configPath);

        /// <summary>
        /// If Config has no MetricsHistory element, Element returns null and the chain throws.
        /// </summary>
        public static List<DateTime> ConfigDays(string configPath) =>
            XDocument.Load(configPath).Root.Element("MetricsHistory").Elements("UserMetrics").Select(m => (DateTime)m.Element("Date")).ToList();

        /// <summary>
        /// Counts substring matches over every captured log line.
        /// </summary>
        public int LogCount(string text) => Log.Lines.Count(l => l.Contains(text));

        public void Dispose()
        {
            Stop();
            // Stop runs first, so the plug-in is disposed before the recursive delete removes its
            // folder.
            Directory.Delete(ConfigsDirectory, true);
        }
    }

    internal static class Wait
    {
        /// <summary>
        /// The condition is checked before the clock, so a condition that is already true returns
        /// at once. Otherwise it polls every 20 ms until the default 10 seconds pass.
        /// </summary>
        public static void Until(Func<bool> condition, int seconds = 10)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Fails the test by assertion rather than returning false.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(seconds), "The condition was not met in time.");
                Thread.Sleep(20);
            }
        }
    }
}
