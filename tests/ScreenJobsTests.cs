/*
 * Covers the screen parts that run without WPF. These are the plug-in button, which follows the
 * OneSync ECS state, and CourierOrdersViewModel, which lists the current cafe session's deliveries
 * that have an external courier. test.ViewManager records dialogs and closed views, and AddOrder
 * builds deliveries with their 3pl fields already set.
 */
using System;
using System.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.LogisticsConnectorPlugin.Resources;
using Resto.Front.Api.LogisticsConnectorPlugin.ViewModels;
using Stubs;
using Xunit;

namespace LogisticsConnectorPlugin.Tests
{
    /// <summary>
    /// The parts with a screen, as far as they run under Mono (no WPF).
    /// </summary>
    public class ScreenJobsTests
    {
        [Fact]
        public void TheCourierOrdersButtonFollowsOneSync()
        {
            using (var test = new TestHost().Start().WithOneSync())
            {
                // Starting with OneSync active adds one button with the couriers title.
                Assert.Equal(LogisticsConnectorLocalResource.ExternalCouriersPluginButtonTitle, test.Host.Buttons.Single().caption);
                // A repeated update with OneSync still active adds no second button.
                test.UpdateEcsList();
                Assert.Single(test.Host.Buttons);

                test.OneSync.IsActive = false;
                test.UpdateEcsList();
                Assert.Empty(test.Host.Buttons);

                test.OneSync.IsActive = true;
                test.UpdateEcsList();
                Assert.Single(test.Host.Buttons);

                // An empty list removes the button, just as deactivation does.
                test.Cloud.EcsSystems.Clear();
                test.UpdateEcsList();
                Assert.Empty(test.Host.Buttons);
            }
        }

        [Fact]
        public void TheCourierOrdersListHoldsTheExternalCourierOrdersOfTheCafeSession()
        {
            using (var test = new TestHost())
            {
                var opened = DateTime.Now.AddHours(-1);
                test.Host.OpenCafeSession(opened.AddDays(-1));
                // The later session, opened an hour ago, is the current one.
                test.Host.OpenCafeSession(opened);
                var riding = AddOrder(test, 3, test.Courier, ("status3pl", "CourierSearch"), ("courierName3pl", "Иван Петров"),
                    ("courierPhone3pl", "79998887755"), ("price3pl", "150.50"), ("estimatePrice3pl", "100"));
                // This order has only an estimate and a status text that the enum does not name.
                AddOrder(test, 4, test.Courier, ("estimatePrice3pl", "99.90"), ("status3pl", "Unknown"));
                AddOrder(test, 5, test.Courier, ("status3pl", "PerformerNotFound"));
                // An internal courier and an order created a minute before the session opened are
                // both left out, leaving orders 3, 4 and 5.
                AddOrder(test, 6, test.Host.CurrentUser);
                AddOrder(test, 2, test.Courier).CreateTime = opened.AddMinutes(-1);

                var list = new CourierOrdersViewModel(test.ViewManager, test.Host, test.Log);
                // The list loads in the background; the progress bar hides when loading is done.
                Wait.Until(() => !list.IsShowProgressBar);

                var orders = list.Orders.OrderBy(o => o.OrderNumber).ToList();
                Assert.Equal(new[] { 3, 4, 5 }, orders.Select(o => o.OrderNumber));
                // A price3pl of 150.50 wins over the estimate of 100.
                Assert.Equal(("Иван Петров", "79998887755", RideStatus.CourierSearch, "Поиск курьера", 150.50m, false),
                    (orders[0].CourierName, orders[0].PhoneNumber, orders[0].Status, orders[0].StatusText, orders[0].RidePrice, orders[0].IsTerminalStatus));
                // Without price3pl the estimate of 99.90 becomes the price, without a 3pl name the
                // host courier's name is shown, and the missing phone is empty; "Unknown" parses
                // to Undefined.
                Assert.Equal((test.Courier.Name, "", RideStatus.Undefined, 99.90m, false),
                    (orders[1].CourierName, orders[1].PhoneNumber, orders[1].Status, orders[1].RidePrice, orders[1].IsTerminalStatus));
                // PerformerNotFound counts as terminal, and with no price fields the price is
                // null.
                Assert.Equal((RideStatus.PerformerNotFound, (decimal?)null, true), (orders[2].Status, orders[2].RidePrice, orders[2].IsTerminalStatus));

                // The warning dialog and Close both go through the view manager.
                list.ShowPriceWarningCommand.Execute(null);
                Assert.Equal(LogisticsConnectorLocalResource.PriceWarningMessage, ((MessageBoxViewModel)test.ViewManager.Dialogs.Last()).Message);
                list.CloseCommand.Execute(null);
                Assert.Contains(list, test.ViewManager.Closed);
            }
        }

        [Fact]
        public void WithoutACafeSessionTheCourierOrdersListIsEmpty()
        {
            using (var test = new TestHost())
            {
                // With no open cafe session, even a matching order is not listed.
                AddOrder(test, 3, test.Courier, ("status3pl", "CourierSearch"));

                var list = new CourierOrdersViewModel(test.ViewManager, test.Host, test.Log);
                Wait.Until(() => !list.IsShowProgressBar);

                Assert.Empty(list.Orders);
            }
        }

        /// <summary>
        /// Builds a delivery with the given number and courier, copies each key/value pair into
        /// ExternalData and registers the delivery with the host.
        /// </summary>
        private static DeliveryOrder AddOrder(TestHost test, int number, Resto.Front.Api.Data.Security.IUser courier, params (string key, string value)[] externalData)
        {
            var order = new DeliveryOrder { Number = number, Courier = courier };
            foreach (var (key, value) in externalData)
                order.ExternalData[key] = value;
            return test.Host.AddDeliveryOrder(order);
        }
    }
}
