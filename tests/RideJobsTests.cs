/*
 * Drives courier rides through the plug-in's start class, with the OneSync ECS active and the stub
 * cloud in test.Cloud. Assigning the host's external courier to a delivery makes the plug-in book
 * a ride in the background. The stub records each call in Calls and keeps Rides keyed by order id:
 * the value is null for a live ride and holds the cancel reason once the ride is cancelled. The
 * tests then write the 3pl fields of ExternalData through Host.Change and check the comment,
 * status and problem edits that a tracked ride produces. BookRide and FailBooking wait for the
 * background booking to settle, because later steps depend on whether the ride is tracked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.LogisticsConnectorPlugin.Localization;
using Stubs;
using Xunit;

namespace LogisticsConnectorPlugin.Tests
{
    /// <summary>
    /// Courier rides from the plug-in's start class: OneSync active, an external courier in the host.
    /// </summary>
    public class RideJobsTests
    {
        /// <summary>
        /// Call name the stub cloud records for a booking; counting it gives the number of booking
        /// attempts.
        /// </summary>
        private const string CreateDelivery = "PluginsOneSyncEcs/CreateDelivery";

        /// <summary>
        /// Assigns the external courier and waits until the stub holds a ride for the order, so
        /// tracking has begun by the time it returns.
        /// </summary>
        private static DeliveryOrder BookRide(TestHost test, DeliveryOrder order)
        {
            test.Host.Change(order, o => o.Courier = test.Courier);
            Wait.Until(() => test.Cloud.Rides.ContainsKey(order.Id));
            return order;
        }

        /// <summary>
        /// Makes the stub refuse the order, assigns the courier and waits for the single log line
        /// saying tracking stopped; the trailing space keeps order #1 from also matching #10.
        /// </summary>
        private static void FailBooking(TestHost test, DeliveryOrder order)
        {
            test.Cloud.OrdersNotReceived.Add(order.Id);
            test.Host.Change(order, o => o.Courier = test.Courier);
            Wait.Until(() => test.LogCount($"Stopped tracking ride of delivery #{order.Number} ") == 1);
        }

        [Fact]
        public void AnExternalCourierBooksARideThatIsTracked()
        {
            using (var test = new TestHost().Start().WithOneSync())
            {
                var order = BookRide(test, test.AddDelivery(7));

                // While the ride is tracked, a courier name in ExternalData is written to the
                // comment at once, under the tag.
                test.Host.Change(order, o => o.ExternalData["courierName3pl"] = "Иван Петров");

                Assert.Equal("3pl: Иван Петров", order.Comment);
            }
        }

        [Fact]
        public void ABookingTheCloudCantPlaceIsTriedThreeTimesThenFlagged()
        {
            using (var test = new TestHost())
            {
                // The retry delay must be in the config before Start reads it; here it is one
                // second.
                File.WriteAllText(test.ConfigPath, "<Config><CloudApiCallRetryDelaySeconds>1</CloudApiCallRetryDelaySeconds></Config>");
                test.Start().WithOneSync();
                var order = test.AddDelivery(7);
                var watch = Stopwatch.StartNew();

                // Three attempts with a one-second pause between them give two pauses, so at least
                // two seconds pass, which is the bound checked below.
                FailBooking(test, order);

                // The message carries the order number 7 and the stub's refusal text.
                var message = string.Format(UIResources.CreateRideFailedReasonFormat, 7, $"Order {order.Id} not found.");
                Assert.True(order.HasProblem);
                Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(2));
                Assert.Equal(3, test.Cloud.Calls.Count(c => c == CreateDelivery));
                Assert.Contains(message, test.Host.ErrorMessages);
                Assert.Equal("3pl: " + message, order.ProblemComment);
                // After the failure the ride is no longer tracked, so a new courier name changes
                // nothing.
                test.Host.Change(order, o => o.ExternalData["courierName3pl"] = "Иван Петров");
                Assert.Null(order.Comment);
            }
        }

        [Fact]
        public void ASuccessfulBookingClearsAnEarlierProblem()
        {
            using (var test = new TestHost().Start().WithOneSync())
            {
                var order = test.AddDelivery(7);
                // An earlier tagged problem, which the booking is expected to clear.
                test.Host.Change(order, o => { o.HasProblem = true; o.ProblemComment = "3pl: курьер не найден"; });

                BookRide(test, order);

                // The reset runs in the background after booking, hence the wait; it leaves an
                // empty problem comment.
                Wait.Until(() => !order.HasProblem);
                Assert.Equal("", order.ProblemComment);
            }
        }

        [Fact]
        public void FinishedDeliveriesAndInternalCouriersBookNothing()
        {
            using (var test = new TestHost().Start().WithOneSync())
            {
                // A delivery that is already Delivered gets no ride, only a log line.
                var delivered = test.AddDelivery(1, DeliveryStatus.Delivered);
                test.Host.Change(delivered, o => o.Courier = test.Courier);
                Wait.Until(() => test.LogCount("Ride cannot be created for order #1") == 1);

                // A courier from the host's own users (CurrentUser) books nothing either; since
                // the log line above was already waited for, no booking call may appear at all.
                test.Host.Change(test.AddDelivery(2), o => o.Courier = test.Host.CurrentUser);

                Assert.Equal(0, test.Cloud.Calls.Count(c => c == CreateDelivery));
            }
        }

        [Fact]
        public void AReplacedExternalCourierCancelsItsTrackedRide()
        {
            using (var test = new TestHost().Start().WithOneSync())
            {
                var order = BookRide(test, test.AddDelivery(7));

                // Replacing the external courier with an internal user cancels the ride with the
                // reason "Change of courier".
                test.Host.Change(order, o => o.Courier = test.Host.CurrentUser);

                Wait.Until(() => test.Cloud.Rides[order.Id] == "Change of courier");
            }
        }

        [Fact]
        public void AnExternalCourierReplacedByAnotherCancelsTheOldRideBeforeBookingTheNew()
        {
            using (var test = new TestHost().Start().WithOneSync())
            {
                var order = BookRide(test, test.AddDelivery(7));

                // A second user, added with the string "ecs_service_courier", takes the place of
                // the first courier.
                test.Host.Change(order, o => o.Courier = test.Host.AddUser("Служба курьеров 2", "ecs_service_courier"));

                // The old ride is cancelled and a second booking is placed. The ride goes back to
                // null, meaning it is live again, and the courier name is written, so the new ride
                // is tracked.
                Wait.Until(() => test.Cloud.Calls.Count(c => c == CreateDelivery) == 2);
                Wait.Until(() => test.Cloud.Rides[order.Id] == null);
                test.Host.Change(order, o => o.ExternalData["courierName3pl"] = "Иван Петров");
                Assert.Equal("3pl: Иван Петров", order.Comment);
            }
        }

        [Fact]
        public void AnUntrackedRideOfAReplacedCourierResetsThe3plInfoUnlessTheRideIsOver()
        {
            using (var test = new TestHost().Start().WithOneSync())
            {
                // Both bookings fail, so neither ride is tracked; only the second one is marked
                // RideIsOver.
                var failed = test.AddDelivery(1);
                var over = test.AddDelivery(2);
                FailBooking(test, failed);
                FailBooking(test, over);
                test.Host.Change(over, o => o.ExternalData["status3pl"] = "RideIsOver");

                // Removing the courier resets the 3pl problem of the failed ride, but the ride
                // that is over keeps its flag.
                test.Host.Change(failed, o => o.Courier = null);
                test.Host.Change(over, o => o.Courier = null);

                Wait.Until(() => !failed.HasProblem);
                Assert.Equal("", failed.ProblemComment);
                Assert.True(over.HasProblem);
            }
        }

        [Fact]
        public void ACancelledDeliveryCancelsItsRideUnderTheStornedOrder()
        {
            using (var test = new TestHost().Start().WithOneSync())
            {
                var stornedOrderId = Guid.NewGuid();
                // The stub already holds a live ride under the storned order's id, so a cancel
                // sent there can succeed.
                test.Cloud.Rides[stornedOrderId] = null;
                var order = test.AddDelivery(7);
                // The link to the storned order is set before booking.
                order.StornedOrderId = stornedOrderId;
                BookRide(test, order);

                test.Host.Change(order, o => o.DeliveryStatus = DeliveryStatus.Cancelled);

                // Cancelling the delivery cancels the ride under the storned order with "Delivery
                // cancelled", while the ride under the delivery's own id stays live.
                Wait.Until(() => test.Cloud.Rides[stornedOrderId] == "Delivery cancelled");
                Assert.Null(test.Cloud.Rides[order.Id]);
            }
        }

        [Fact]
        public void ARefusedCancelIsShownAndFlagged()
        {
            using (var test = new TestHost().Start().WithOneSync())
            {
                var order = BookRide(test, test.AddDelivery(7));
                // With its ride gone from the stub, the cancel is refused.
                test.Cloud.Rides.TryRemove(order.Id, out _);

                test.Host.Change(order, o => o.DeliveryStatus = DeliveryStatus.Cancelled);

                // A refused cancel is shown to the user and written as the tagged problem, with
                // order number 7 in the message.
                var message = string.Format(UIResources.CancelRideFailedFormat, 7);
                Wait.Until(() => order.HasProblem);
                Assert.Contains(message, test.Host.ErrorMessages);
                Assert.Equal("3pl: " + message, order.ProblemComment);
            }
        }

        [Fact]
        public void ARideInATerminalStatusIsNotCancelledAndAClosedDeliveryStopsTracking()
        {
            using (var test = new TestHost().Start().WithOneSync())
            {
                var terminal = test.AddDelivery(1);
                // A terminal 3pl status is set before booking, so the later cancel is skipped
                // instead of sent.
                terminal.ExternalData["status3pl"] = "DeliveryError";
                BookRide(test, terminal);
                var closed = BookRide(test, test.AddDelivery(2));

                test.Host.Change(terminal, o => o.DeliveryStatus = DeliveryStatus.Cancelled);
                // Closing the delivery stops tracking, so the courier name written after it
                // produces no comment.
                test.Host.Change(closed, o => o.DeliveryStatus = DeliveryStatus.Closed);
                test.Host.Change(closed, o => o.ExternalData["courierName3pl"] = "Иван Петров");

                Wait.Until(() => test.LogCount("ride cancellation will be skipped") == 1);
                // The skipped ride stays live in the stub.
                Assert.Null(test.Cloud.Rides[terminal.Id]);
                Assert.Null(closed.Comment);
            }
        }

        [Fact]
        public void RideDataIsWrittenIntoTheDeliveryCommentAndDeliversTheDelivery()
        {
            using (var test = new TestHost().Start().WithOneSync())
            {
                var order = BookRide(test, test.AddDelivery(7, DeliveryStatus.OnWay));

                // All six fields in one change give one comment: status label, courier name, phone
                // with extension, then plate, model and colour, joined by " | ".
                test.Host.Change(order, o =>
                {
                    o.ExternalData["status3pl"] = "CourierSearch";
                    o.ExternalData["courierName3pl"] = "Иван Петров";
                    o.ExternalData["courierPhone3pl"] = "79998887755";
                    o.ExternalData["courierPhoneExtension3pl"] = "123";
                    o.ExternalData["courierVehiclePlate3pl"] = "А321АА77";
                    o.ExternalData["courierVehicleModel3pl"] = "Lada Granta";
                    o.ExternalData["courierVehicleColor3pl"] = "Белый";
                });
                Assert.Equal("3pl: Поиск курьера | Иван Петров | 79998887755 доб. 123 | А321АА77 Lada Granta Белый", order.Comment);

                // InDelivery has no label and shows as its name; it also moves the delivery, which
                // was OnWay, to Delivered.
                test.Host.Change(order, o => o.ExternalData["status3pl"] = "InDelivery");
                Assert.Equal(DeliveryStatus.Delivered, order.DeliveryStatus);
                Assert.StartsWith("3pl: InDelivery | Иван Петров", order.Comment);
            }
        }

        [Fact]
        public void TheCommentOfAnOrderInUseIsWrittenWhenTheOtherTerminalLetsItGo()
        {
            using (var test = new TestHost().Start().WithOneSync())
            {
                var order = BookRide(test, test.AddDelivery(7));
                // Another terminal holds the order, so the comment is deferred like any queued
                // edit.
                test.Host.Lock(order, "Касса 2", test.Host.CurrentUser);

                test.Host.Change(order, o => o.ExternalData["courierName3pl"] = "Иван Петров");
                Assert.Null(order.Comment);

                // Unlocking writes the deferred comment inside the host notification, so no wait
                // is needed.
                test.Host.Unlock(order);
                Assert.Equal("3pl: Иван Петров", order.Comment);
            }
        }

        [Fact]
        public void ATerminalRideStatusStopsTrackingAndFlagsOrResetsTheDelivery()
        {
            using (var test = new TestHost().Start().WithOneSync())
            {
                var notFound = BookRide(test, test.AddDelivery(1));
                var cancelled = BookRide(test, test.AddDelivery(2));
                var over = BookRide(test, test.AddDelivery(3));
                // The cancelled delivery already carries the problem that the Cancelled status
                // would raise.
                cancelled.ProblemComment = "3pl: " + string.Format(UIResources.RideCancelledByOneSyncFormat, 2);
                cancelled.HasProblem = true;

                // Each order moves to a different terminal status. The courier name sent to
                // notFound afterwards shows that tracking has stopped, because its comment keeps
                // only the status.
                test.Host.Change(notFound, o => o.ExternalData["status3pl"] = "PerformerNotFound");
                test.Host.Change(cancelled, o => o.ExternalData["status3pl"] = "Cancelled");
                test.Host.Change(over, o => o.ExternalData["status3pl"] = "RideIsOver");
                test.Host.Change(notFound, o => o.ExternalData["courierName3pl"] = "Иван Петров");

                // PerformerNotFound flags the delivery with its own message and writes its status
                // to the comment.
                Assert.True(notFound.HasProblem);
                Assert.Equal("3pl: " + UIResources.PerformerNotFound, notFound.ProblemComment);
                Assert.Equal("3pl: PerformerNotFound", notFound.Comment);
                // Cancelled shows the cancel message but resets the problem and writes no comment;
                // RideIsOver shows no message and writes its status.
                Assert.Contains(string.Format(UIResources.RideCancelledByOneSyncFormat, 2), test.Host.ErrorMessages);
                Assert.False(cancelled.HasProblem);
                Assert.Null(cancelled.Comment);
                Assert.DoesNotContain(string.Format(UIResources.RideCancelledByOneSyncFormat, 3), test.Host.ErrorMessages);
                Assert.Equal("3pl: RideIsOver", over.Comment);
            }
        }
    }
}
