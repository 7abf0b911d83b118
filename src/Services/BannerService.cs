/*
 * Shows a banner over the delivery order edit screen and counts clicks on it per day and per user
 * in the saved config. Screen change notifications decide when the banner is shown and closed, and
 * the bannerOpened flag allows only one Show per visit to that screen. Clicks come from the view
 * model and run under the config lock shared with ConfigService. Each click updates today's
 * metrics and saves the config. Dispose detaches the click handler and then releases the screen
 * subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.Remoting;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.LogisticsConnectorPlugin.Data.Metrics;
using Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces;
using Resto.Front.Api.LogisticsConnectorPlugin.ViewModels;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Services
{
    internal class BannerService : IBannerService, IDisposable
    {
        /// <summary>
        /// Number of daily entries kept in MetricsHistory; older entries are dropped only when a
        /// new day's entry is added.
        /// </summary>
        private const int MaxHistoryDays = 3;
        private readonly IViewManager viewManager;
        private readonly IOperationService operationService;
        private readonly IConfigService configService;
        private readonly IIntegrationService integrationService;
        private readonly ILog log;
        /// <summary>
        /// Subscriptions released in Dispose, in reverse order of registration.
        /// </summary>
        private readonly Stack<IDisposable> disposables = new Stack<IDisposable>();
        
        private readonly BannerViewModel bannerViewModel;
        /// <summary>
        /// True from a ShowBanner until the matching CloseBanner; only ScreenChangedHandler changes
        /// it.
        /// </summary>
        private bool bannerOpened;


        public BannerService(IViewManager viewManager,
                             IOperationService operationService,
                             INotificationService notificationService,
                             IConfigService configService,
                             IIntegrationService integrationService,
                             ILog log)
        {
            this.viewManager = viewManager;
            this.operationService = operationService;
            this.configService = configService;
            this.integrationService = integrationService;
            this.log = log;

            bannerViewModel = new BannerViewModel(viewManager, log);
            bannerViewModel.BannerClicked += BannerViewModel_BannerClicked;
            // The screen subscription is the only entry pushed here, so Dispose is what ends it.
            disposables.Push(notificationService.ScreenChanged.Subscribe(ScreenChangedHandler));
        }

        private void BannerViewModel_BannerClicked(object sender, EventArgs e)
        {
            try
            {
                // SyncRoot is the static lock that ConfigService.SaveConfig also takes; Monitor
                // locks are re-entrant, so the nested save inside OnBannerClicked on the same
                // thread does not block.
                lock (ConfigService.SyncRoot)
                {
                    OnBannerClicked();
                }
            }
            catch (Exception exc)
            {
                log.Error(exc.Message, exc);
            }
        }

        /// <summary>
        /// Finds or creates today's UserMetrics entry, increments the current user's click count in
        /// it and then persists the whole config.
        /// </summary>
        private void OnBannerClicked()
        {
            List<UserMetrics> metricsHistory = configService.Config.MetricsHistory;
            DateTime today = DateTime.Today; 
            
            // Entries are stored with DateTime.Today, so a match means an entry already exists for
            // the current calendar day.
            UserMetrics metric = metricsHistory.FirstOrDefault(m => m.Date == today);

            if (metric == null)
            {
                IRestaurant restaurant = operationService.GetHostRestaurant();
                // A new day's entry needs the restaurant's CrmId; without one, no entry is created
                // and the click is not recorded.
                if (!restaurant.CrmId.HasValue)
                {
                    log.Warn("CrmId is null, banner click will not be saved.");
                    return;
                }
                
                metric = new UserMetrics { Date = today, CrmId = restaurant.CrmId.Value };
                // Appending keeps entries oldest first, so trimming from index 0 keeps the newest
                // MaxHistoryDays; e.g. with 4 entries, RemoveRange(0, 1) drops the first and
                // leaves 3.
                metricsHistory.Add(metric);
                
                // Оставляем только последние Х дней истории
                if (metricsHistory.Count > MaxHistoryDays)
                    metricsHistory.RemoveRange(0, metricsHistory.Count - MaxHistoryDays);
            }

            IUser user = operationService.GetCurrentUser();
            // With no current user the click is not counted and nothing is saved.
            if (user == null)
                return;
            
            // A user is looked up by Id within the day's entry: the first match is incremented,
            // otherwise a new record starts at Clicks = 1.
            UserData userData = metric.Data.FirstOrDefault(d => d.UserId == user.Id);

            if (userData != null)
            {
                userData.Clicks++;
            }
            else
            {
                userData = new UserData { UserId = user.Id, Clicks = 1 };
                metric.Data.Add(userData);
            }

            // Writes the entire config to disk, not just the changed metric.
            configService.SaveConfig();
        }

        private void ScreenChangedHandler(IScreen screen)
        {
            try
            {
                // The banner shows only on the delivery order edit screen and only while the
                // integration named by ECS_ONESYNC_NAME is inactive; any other screen, or an
                // active integration, takes the close branch.
                if (screen is IDeliveryOrderEditScreen deliveryOrderEditScreen && !integrationService.IsActive(IntegrationService.ECS_ONESYNC_NAME))
                {
                    // Отобразить баннер, если он не отображен
                    if (!bannerOpened)
                    {
                        // The flag is set after ShowBanner, so if showing throws, bannerOpened
                        // stays false and a later notification tries again.
                        ShowBanner(deliveryOrderEditScreen.Order);
                        bannerOpened = true;
                    }
                }
                else
                {
                    // Закрываем баннер, если он отображен.
                    if (bannerOpened)
                    {
                        CloseBanner();
                        bannerOpened = false;
                    }
                }
            }
            catch (Exception exc)
            {
                // Errors are logged here so they do not propagate back into the notification
                // stream.
                log.Error(exc.Message, exc);
            }
        }

        /// <summary>
        /// Positions the banner from the client rect, column width and DPI scale. Example: rect
        /// Item1..Item3 of 0, 0, 1200, dpiScale 1, colWidth 100, order with an external number:
        /// prop heights 75 and 75, header height (1200 − 6 − 150) / 6 = 174, bannerHeight 150 + 150
        /// + 174 = 474, top 0 + 20 = 20, left 1200 − 474 = 726.
        /// </summary>
        private void ShowBanner(IDeliveryOrder deliveryOrder)
        {
            var rect = viewManager.GetClientRect();
            var colWidth = viewManager.GetColumnWidth();
            var dpiScale = viewManager.GetDpiScale();
            var toTopDistance = 20; // Высота от верхнего края страницы заказа до верхнего края баннера.

            var mainWidth = (rect.Item3 - rect.Item1) / dpiScale;
            var topPropHeight = Math.Round(colWidth * 0.75);
            var bottomPropHeight = Math.Round(colWidth * 0.75);
            var hasAnyOrderProps = deliveryOrder.ExternalNumber != null || deliveryOrder.OriginName != null;
            const int orderPropsTextBoxHeaderCount = 6; // Всего 6 заголовков (по 2 на каждую колонку).
            // With neither an external number nor an origin name, the header term adds nothing to
            // bannerHeight.
            var orderPropsTextBoxHeaderHeight = hasAnyOrderProps
                                                    ? (mainWidth - orderPropsTextBoxHeaderCount - topPropHeight - bottomPropHeight) / orderPropsTextBoxHeaderCount
                                                    : 0; // Высота, необходимая для отображения 6 бордов (для подзаголовков), количество которых не меняется.
            var bannerHeight = Math.Round(colWidth * 1.5) + topPropHeight + bottomPropHeight + Math.Round(orderPropsTextBoxHeaderHeight); // Высота баннера на сборщике.

            // Rect coordinates are divided by dpiScale before the fixed offset and the banner size
            // are applied.
            var top = Math.Round((rect.Item2 / dpiScale + toTopDistance));
            var left = Math.Round((rect.Item3/dpiScale - bannerHeight));

            viewManager.Show(bannerViewModel, (left, top));
        }

        private void CloseBanner()
        {
            viewManager.Close(bannerViewModel);
        }

        public void Dispose()
        {
            bannerViewModel.BannerClicked -= BannerViewModel_BannerClicked;
            // Entries are popped, so they are disposed in reverse order; a RemotingException from
            // one is ignored and disposal continues, while any other exception propagates out of
            // Dispose.
            while (disposables.Any())
            {
                var disposable = disposables.Pop();
                try
                {
                    disposable.Dispose();
                }
                catch (RemotingException)
                {
                }
            }
        }
    }
}
