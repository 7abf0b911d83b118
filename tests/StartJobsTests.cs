/*
 * Runs the plug-in's start class on TestHost and checks the jobs it starts on its own. These are
 * the host subscriptions and their removal on Stop, the config file, the ECS list fetch, the
 * licence slot guarding courier sessions, and the banner on the delivery edit screen with its
 * click metrics. They also include the metrics upload and ECS loop that begin a minute after
 * start, and the cloud connection status. IntegrationServiceTests then drive the ECS list service
 * directly, checking the events each fetch raises and what a failed fetch keeps. test.ViewManager
 * records shown, closed and dialog views, and test.Cloud records the cloud calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Xml.Linq;
using iikoTransport.EmployeesService.Contracts.FrontPlugin;
using iikoTransport.EmployeesService.Contracts.FrontPlugin.OneSync;
using Resto.Front.Api.CloudApi.Client;
using Resto.Front.Api.LogisticsConnectorPlugin.Localization;
using Resto.Front.Api.LogisticsConnectorPlugin.Resources;
using Resto.Front.Api.LogisticsConnectorPlugin.Services;
using Resto.Front.Api.LogisticsConnectorPlugin.ViewModels;
using Stubs;
using Xunit;

namespace LogisticsConnectorPlugin.Tests
{
    /// <summary>
    /// The jobs the plug-in runs by itself, each from its start class on the in-memory host.
    /// </summary>
    public class StartJobsTests
    {
        [Fact]
        public void StartSubscribesTheServicesAndAfterDisposeHostNotificationsChangeNothing()
        {
            using (var test = new TestHost())
            {
                test.Cloud.EcsSystems.Add(test.OneSync);
                test.Start();
                var order = test.AddDelivery(1);
                // OneSync is in the cloud list but has not been fetched yet, so the edit screen
                // still shows the banner once.
                test.Host.ShowScreen(new DeliveryOrderEditScreen { Order = order });
                Assert.Single(test.ViewManager.Shown);

                // After Stop, a new screen, a courier change and a cafe session must all be
                // ignored: no view, no cloud call and no session log.
                test.Stop();
                test.Host.ShowScreen(new Screen());
                test.Host.Change(order, o => o.Courier = test.Courier);
                test.Host.OpenCafeSession(DateTime.Now);

                Assert.Equal(0, test.LogCount("Detected cafe session opening"));
                Assert.Single(test.ViewManager.Shown);
                Assert.Empty(test.Cloud.Calls);
                Assert.Equal(1, test.LogCount("LogisticsConnectorPlugin: Stopped."));
            }
        }

        [Fact]
        public void ConfigIsCreatedWithDefaultsReadBackAndACorruptFileIsReplaced()
        {
            using (var test = new TestHost())
            {
                // The first start writes a config with the defaults, including a MetricsHistory
                // element.
                test.Start().Stop();
                var created = File.ReadAllText(test.ConfigPath);
                Assert.Equal(Guid.Empty, (Guid)XDocument.Parse(created).Root.Element("ClientId"));
                Assert.NotNull(XDocument.Parse(created).Root.Element("MetricsHistory"));

                // Reading the config back and saving it gives the same file, with no
                // deserialization error.
                test.Start().Stop();
                Assert.Equal(created, File.ReadAllText(test.ConfigPath));
                Assert.Equal(0, test.LogCount("Couldn't deserialize config"));

                // Truncated XML is logged once and the file is rewritten with the same default
                // content.
                File.WriteAllText(test.ConfigPath, "<Config><ClientId>not a guid");
                test.Start().Stop();
                Assert.Equal(1, test.LogCount("Couldn't deserialize config"));
                Assert.Equal(created, File.ReadAllText(test.ConfigPath));
            }
        }

        [Fact]
        public void ACafeSessionFetchesTheCourierServicesByKind()
        {
            using (var test = new TestHost())
            {
                // Only the other ECS kind is active, so the banner still appears.
                test.Cloud.EcsSystems.Add(new YandexEcsSystem { IsActive = true });
                test.Start();
                var order = test.AddDelivery(1);

                test.UpdateEcsList();
                test.Host.ShowScreen(new DeliveryOrderEditScreen { Order = order });
                Assert.Single(test.ViewManager.Shown);

                test.Cloud.EcsSystems.Add(test.OneSync);
                // After OneSync is added, the next fetch logs two systems and the banner no longer
                // shows.
                test.UpdateEcsList();
                Assert.Equal(1, test.LogCount("Plugin received 2 ECSs"));
                // A non-edit screen first closes the banner that is already shown.
                test.Host.ShowScreen(new Screen());
                test.Host.ShowScreen(new DeliveryOrderEditScreen { Order = order });
                Assert.Empty(test.ViewManager.Shown);
            }
        }

        [Fact]
        public void TheCourierSessionIsTriedBehindTheLicenceSlotWhichIsRefused()
        {
            using (var test = new TestHost())
            {
                var clientId = Guid.NewGuid();
                // The ClientId from the config is expected in the log of the slot request.
                File.WriteAllText(test.ConfigPath, $"<Config><ClientId>{clientId}</ClientId></Config>");
                // Activating OneSync tries to open the courier's personal session behind a licence
                // slot; the host refuses the slot, so the session stays closed.
                test.Start().WithOneSync();
                Wait.Until(() => test.LogCount("Failed to acquire license slot.") == 1);
                Assert.False(test.Courier.IsSessionOpen);
                Assert.Contains(test.Log.Lines, l => l.Contains($"for client {clientId}"));

                // The courier's session was opened elsewhere: closing it needs the slot too.
                test.Courier.IsSessionOpen = true;
                // Deactivating OneSync tries to close the open session and asks for the slot
                // again; the slot is refused, so the session stays open.
                test.OneSync.IsActive = false;
                test.UpdateEcsList();
                Wait.Until(() => test.LogCount("Failed to acquire license slot.") == 2);
                Assert.Equal(1, test.LogCount("Trying close personal session"));
                Assert.True(test.Courier.IsSessionOpen);
            }
        }

        [Fact]
        public void TheBannerShowsOnTheDeliveryEditScreenAndCountsClicks()
        {
            using (var test = new TestHost())
            {
                // The CrmId is what lets clicks be saved.
                test.Host.Restaurant.CrmId = 42;
                test.Start();
                var order = test.AddDelivery(1);

                test.Host.ShowScreen(new DeliveryOrderEditScreen { Order = order });
                var shown = test.ViewManager.Shown.Single();
                Assert.Equal((1620d, 20d), shown.Value);
                var banner = Assert.IsType<BannerViewModel>(shown.Key);
                Assert.Equal(UIResources.OneSyncBannerText, banner.Text);

                // Each click shows the instruction dialog and adds to today's entry for the
                // current user, so two clicks give Clicks 2 under CrmId 42.
                banner.ClickCommand.Execute(null);
                banner.ClickCommand.Execute(null);
                var instruction = Assert.IsType<MessageBoxViewModel>(test.ViewManager.Dialogs.Last());
                Assert.Equal(UIResources.OneSyncInstruction, instruction.Message);
                var day = XDocument.Load(test.ConfigPath).Root.Element("MetricsHistory").Element("UserMetrics");
                Assert.Equal(DateTime.Today, (DateTime)day.Element("Date"));
                Assert.Equal(42, (int)day.Element("CrmId"));
                Assert.Equal(test.Host.CurrentUser.Id, (Guid)day.Element("Data").Element("UserData").Element("UserId"));
                Assert.Equal(2, (int)day.Element("Data").Element("UserData").Element("Clicks"));

                // Leaving the edit screen closes the banner.
                test.Host.ShowScreen(new Screen());
                Assert.Empty(test.ViewManager.Shown);
                Assert.Contains(banner, test.ViewManager.Closed);

                // With OneSync active, the banner is not shown.
                test.WithOneSync();
                test.Host.ShowScreen(new DeliveryOrderEditScreen { Order = order });
                Assert.Empty(test.ViewManager.Shown);
            }
        }

        [Fact]
        public void AClickAddsADayOnlyWithACrmIdAndThreeDaysAreKept()
        {
            using (var test = new TestHost())
            {
                // Three past days are saved with CrmId 42, but the host's CrmId is still unset.
                TestHost.WriteConfigDays(test.ConfigPath, 42, DateTime.Today.AddDays(-3), DateTime.Today.AddDays(-2), DateTime.Today.AddDays(-1));
                test.Start();
                test.Host.ShowScreen(new DeliveryOrderEditScreen { Order = test.AddDelivery(1) });
                var banner = (BannerViewModel)test.ViewManager.Shown.Single().Key;

                // Without a CrmId, the click is only logged and the saved days stay as they were.
                banner.ClickCommand.Execute(null);
                Assert.Equal(1, test.LogCount("CrmId is null, banner click will not be saved."));
                Assert.Equal(3, TestHost.ConfigDays(test.ConfigPath).Count(d => d < DateTime.Today));

                test.Host.Restaurant.CrmId = 42;
                // With a CrmId, the click adds today and the oldest day is dropped, so three days
                // remain.
                banner.ClickCommand.Execute(null);
                Assert.Equal(new[] { DateTime.Today.AddDays(-2), DateTime.Today.AddDays(-1), DateTime.Today }, TestHost.ConfigDays(test.ConfigPath));
            }
        }

        [Fact]
        public void TheBannerPositionFollowsTheHostGeometry()
        {
            using (var test = new TestHost())
            {
                test.ViewManager.ClientRect = (0, 100, 1920, 1080);
                test.ViewManager.DpiScale = 1.25;
                test.Start();
                var order = test.AddDelivery(1);
                order.ExternalNumber = "A-1";

                // DpiScale 1.25 turns the 1920-pixel width into 1536; x = 1536 − 300 − 230 = 1006,
                // and y is the client top of 100.
                test.Host.ShowScreen(new DeliveryOrderEditScreen { Order = order });

                // Width 1536; the order's props add (1536 - 6 - 150) / 6 = 230 to the 300 of the banner.
                Assert.Equal((1006d, 100d), test.ViewManager.Shown.Single().Value);
            }
        }

        /// <summary>
        /// Waits for the plug-in's first minute: metrics and the courier service loop start then.
        /// </summary>
        [Fact]
        public void AMinuteAfterStartPastDaysAreSentAndAFailedListFetchIsShown()
        {
            using (var test = new TestHost())
            {
                var refused = DateTime.Today.AddDays(-2);
                var yesterday = DateTime.Today.AddDays(-1);
                TestHost.WriteConfigDays(test.ConfigPath, 42, refused, yesterday, DateTime.Today);
                // The stub refuses the upload for the day two days back.
                test.Cloud.BannerClicks[(42, refused.ToString("yyyy-MM-dd"))] = null;
                // An ECS kind that the converter doesn't know makes the list fetch fail.
                test.Cloud.EcsSystems.Add(new PigeonEcsSystem());
                test.Start();

                // About a minute after start the past days are uploaded: yesterday is sent and
                // removed, the refused day stays for a later try, and today is kept.
                Wait.Until(() => test.LogCount("MetricsService: Sent and removed 1 day(s)") == 1, 75);
                Assert.Equal(new[] { refused, DateTime.Today }, TestHost.ConfigDays(test.ConfigPath));
                Assert.Equal(3, (int)test.Cloud.BannerClicks[(42, yesterday.ToString("yyyy-MM-dd"))][0]["Clicks"]);

                // The failed fetch shows the error message and logs the unknown kind.
                Wait.Until(() => test.Host.ErrorMessages.Contains(LogisticsConnectorLocalResource.IikoTransportGetEcsListErrorMessage), 15);
                Assert.Contains(test.Log.Lines, l => l.Contains("Unknown ECS kind 'Pigeon'"));
            }
        }

        [Fact]
        public void CloudConnectionMessagesSwitchTheStatus()
        {
            using (var test = new TestHost().Start())
            {
                // Only a change is logged: two Alive messages give one line and the first Inactive
                // gives none, so the status starts as Inactive; an unknown text is logged as
                // unknown.
                foreach (var message in new[] { "Inactive", "Alive", "Alive", "Inactive", "Lost" })
                    test.Host.SendExternalNotification("CloudApiConnectionStatus", message);

                Assert.Equal(1, test.LogCount("Cloud api connection status is Alive."));
                Assert.Equal(1, test.LogCount("Cloud api connection status is Inactive."));
                Assert.Equal(1, test.LogCount("Unknown status of Cloud api connection status - \"Lost\"."));
            }
        }

        /// <summary>
        /// A kind with no case in the converter.
        /// </summary>
        private sealed class PigeonEcsSystem : BaseEcsSystem
        {
        }
    }

    public class IntegrationServiceTests
    {
        [Fact]
        public async Task EachUpdateRaisesNewChangedAndRemovedSystemsThenUpdated()
        {
            using (var test = new TestHost())
            using (var integration = new IntegrationService(test.Log, test.Host))
            {
                var events = new List<string>();
                // OldValue is null for a new system and NewValue is null for a removed one; both
                // print as empty.
                integration.EcsChanged += (s, e) => events.Add($"{e.EcsName}: {e.OldValue?.IsActive} -> {e.NewValue?.IsActive}");
                integration.EcsUpdated += (s, e) => events.Add("updated");
                test.Cloud.EcsSystems.Add(test.OneSync);
                test.Cloud.EcsSystems.Add(new YandexEcsSystem());

                await integration.UpdateEcsListAsync();
                // The first fetch raises EcsChanged for each new system, then EcsUpdated.
                Assert.Equal(new[] { "OneSync:  -> True", "Yandex:  -> False", "updated" }, events);
                Assert.True(integration.IsActive("OneSync"));
                Assert.Equal(test.OneSync.Id, integration.TryGetIntegration<OneSyncEcsSystem>("OneSync").Id);

                events.Clear();
                // An unchanged fetch raises only EcsUpdated; the next fetch reports the
                // deactivated and the removed system before its EcsUpdated.
                await integration.UpdateEcsListAsync();
                test.OneSync.IsActive = false;
                test.Cloud.EcsSystems.RemoveAt(1);
                await integration.UpdateEcsListAsync();
                Assert.Equal(new[] { "updated", "OneSync: True -> False", "Yandex: False -> ", "updated" }, events);
                Assert.False(integration.IsActive("OneSync"));
                // A removed system can no longer be fetched by name.
                Assert.Null(integration.TryGetIntegration<YandexEcsSystem>("Yandex"));
            }
        }

        [Fact]
        public async Task AFailedFetchKeepsTheSystemsAndIsLogged()
        {
            using (var test = new TestHost())
            using (var integration = new IntegrationService(test.Log, test.Host))
            {
                test.Cloud.EcsSystems.Add(test.OneSync);
                await integration.UpdateEcsListAsync();
                // Once exchange is disabled, the fetch throws and logs, and the service keeps the
                // systems it already had.
                test.Cloud.ExchangeDisabled = true;

                await Assert.ThrowsAsync<ExchangeDisabledException>(() => integration.UpdateEcsListAsync());
                Assert.Equal(1, test.LogCount("Exchange with iikoTransport disabled."));
                Assert.True(integration.IsActive("OneSync"));
            }
        }
    }
}
