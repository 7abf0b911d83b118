/*
 * Exercises the three delivery services against the in-memory TestHost. Each service is built
 * directly from the host, which fills both of its first two arguments, and from the test log.
 * DeliveryEditService applies comment, status, courier and problem edits at once, or queues them
 * while another terminal holds the order. DeliveryFrontObserverService turns host order changes
 * into CourierChanged and StatusChanged events. DeliveryChangesConfirmationService confirms or
 * cancels pending changes. Every test owns its host in a using block, so queued edits, timers and
 * subscriptions end with that test.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.LogisticsConnectorPlugin.Data;
using Resto.Front.Api.LogisticsConnectorPlugin.Services;
using Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces;
using Xunit;

namespace LogisticsConnectorPlugin.Tests
{
    /// <summary>
    /// The delivery services as the start class creates them, on the in-memory host.
    /// </summary>
    public class DeliveryEditServiceTests
    {
        /// <summary>
        /// With no lock on the order, every call answers Success and its change is visible on the
        /// order as soon as the call returns, with no waiting.
        /// </summary>
        [Fact]
        public void EachEditReachesTheDelivery()
        {
            using (var test = new TestHost())
            using (IDeliveryEditService edits = new DeliveryEditService(test.Host, test.Host, test.Log))
            {
                var order = test.AddDelivery(1);
                order.Comment = "Звонить";
                order.Courier = test.Courier;

                Assert.Equal(DeliveryOperationResult.Success, edits.TryChangeDeliveryComment(order.Id, "В пути"));
                Assert.Equal(DeliveryOperationResult.Success, edits.TrySetDeliveryDelivered(order.Id));
                Assert.Equal(DeliveryOperationResult.Success, edits.TryResetDeliveryCourier(order.Id));
                Assert.Equal(DeliveryOperationResult.Success, edits.TrySetDeliveryProblem(order.Id, true, "Нет курьера"));
                // The tagged text goes first and the comment already there is kept below a blank
                // line: "Звонить" plus "В пути" gives "3pl: В пути\n\nЗвонить".
                Assert.Equal("3pl: В пути\n\nЗвонить", order.Comment);
                Assert.Equal(DeliveryStatus.Delivered, order.DeliveryStatus);
                Assert.Null(order.Courier);
                Assert.True(order.HasProblem);
                // The problem text carries the same "3pl: " tag as the comment.
                Assert.Equal("3pl: Нет курьера", order.ProblemComment);

                // Resetting the 3pl info clears the problem flag and leaves an empty problem
                // comment, not null.
                Assert.Equal(DeliveryOperationResult.Success, edits.TryReset3plInfo(order.Id));
                Assert.False(order.HasProblem);
                Assert.Equal("", order.ProblemComment);
            }
        }

        /// <summary>
        /// A locked order answers Queued instead of taking the edit. The edit runs when the host
        /// next reports that order changed, and it is dropped with a log line if the order is
        /// removed first.
        /// </summary>
        [Fact]
        public void AnEditOfAnOrderInUseIsQueuedUntilTheOrderChangesAndDroppedWithIt()
        {
            using (var test = new TestHost())
            using (IDeliveryEditService edits = new DeliveryEditService(test.Host, test.Host, test.Log))
            {
                var order = test.AddDelivery(1);
                var removed = test.AddDelivery(2);
                // Another terminal holds both orders, so neither edit can be applied now.
                test.Host.Lock(order, "Касса 2", test.Host.CurrentUser);
                test.Host.Lock(removed, "Касса 2", test.Host.CurrentUser);

                Assert.Equal(DeliveryOperationResult.Queued, edits.TryChangeDeliveryComment(order.Id, "В пути"));
                Assert.Equal(DeliveryOperationResult.Queued, edits.TrySetDeliveryDelivered(removed.Id));
                // Queued means the order is untouched: its comment is still null.
                Assert.Null(order.Comment);

                // Unlocking raises the host's change notification and the queued edit runs inside
                // it, which is why the next line checks without waiting.
                test.Host.Unlock(order);
                Assert.Equal("3pl: В пути", order.Comment);
                test.Host.Remove(removed);
                // Exactly one log line names the dropped operation and the order id.
                Assert.Equal(1, test.LogCount("'SetDeliveryDelivered' for delivery order " + removed.Id + " was removed from the pending queue"));
            }
        }

        [Fact]
        public void TheTimerRetriesAQueuedEdit()
        {
            using (var test = new TestHost())
            using (IDeliveryEditService edits = new DeliveryEditService(test.Host, test.Host, test.Log))
            {
                var order = test.AddDelivery(1);
                test.Host.Lock(order, "Касса 2", test.Host.CurrentUser);
                Assert.Equal(DeliveryOperationResult.Queued, edits.TrySetDeliveryDelivered(order.Id));

                // Clearing LockedBy directly raises no host notification, so only the service's
                // own retry timer can apply the edit; Wait.Until waits for it with a limit of 15.
                order.LockedBy = null;

                Wait.Until(() => order.DeliveryStatus == DeliveryStatus.Delivered, 15);
            }
        }

        [Fact]
        public void AFailureAnswersFailedOrReachesTheCaller()
        {
            using (var test = new TestHost())
            using (IDeliveryEditService edits = new DeliveryEditService(test.Host, test.Host, test.Log))
            {
                // An order id the host doesn't know answers Failed by default; passing false as
                // the second argument makes the same failure throw InvalidOperationException.
                Assert.Equal(DeliveryOperationResult.Failed, edits.TrySetDeliveryDelivered(Guid.NewGuid()));
                Assert.Throws<InvalidOperationException>(() => edits.TrySetDeliveryDelivered(Guid.NewGuid(), false));
            }
        }
    }

    public class DeliveryFrontObserverServiceTests
    {
        [Fact]
        public void CourierAndStatusChangesAreRaisedAndAClosedDeliveryLeavesTheCaches()
        {
            using (var test = new TestHost())
            using (var observer = new DeliveryFrontObserverService(test.Host, test.Host, test.Log))
            {
                var changes = new List<string>();
                // A null courier prints as nothing, so "courier  -> id" means the previous courier
                // was empty.
                observer.CourierChanged += (s, e) => changes.Add($"courier {e.PreviousCourierId} -> {e.NewCourier?.Id}");
                observer.StatusChanged += (s, e) => changes.Add($"status {e.PreviousStatus} -> {e.CurrentStatus}");
                var first = test.Courier;
                var second = test.Host.CurrentUser;
                var order = test.AddDelivery(1);

                // Each edit goes through Host.Change, so the observer sees it as a host
                // notification; courier edits raise only CourierChanged and status edits raise
                // only StatusChanged.
                test.Host.Change(order, o => o.Courier = first);
                test.Host.Change(order, o => o.Courier = second);
                test.Host.Change(order, o => o.Courier = null);
                test.Host.Change(order, o => o.DeliveryStatus = DeliveryStatus.OnWay);
                test.Host.Change(order, o => o.DeliveryStatus = DeliveryStatus.Closed);
                // A courier set after the delivery is Closed is still raised, again with an empty
                // previous courier.
                test.Host.Change(order, o => o.Courier = first);

                // The order starts in New, as the first status event shows, and the six events
                // arrive in the same order as the edits.
                Assert.Equal(new[]
                {
                    $"courier  -> {first.Id}",
                    $"courier {first.Id} -> {second.Id}",
                    $"courier {second.Id} -> ",
                    "status New -> OnWay",
                    "status OnWay -> Closed",
                    $"courier  -> {first.Id}"
                }, changes);
            }
        }
    }

    public class DeliveryChangesConfirmationServiceTests
    {
        [Fact]
        public void ChangesAreConfirmedOrCancelledByIdOrOrder()
        {
            using (var test = new TestHost())
            {
                // This service takes only the host and the log, and the test does not dispose it.
                var service = new DeliveryChangesConfirmationService(test.Host, test.Log);
                var confirmed = test.AddDelivery(1);
                var cancelled = test.AddDelivery(2);
                // Both orders must carry pending changes; without the flag the calls answer false,
                // as the next test shows.
                confirmed.HasChangesToConfirm = cancelled.HasChangesToConfirm = true;

                // Confirm is called by id and Cancel by order object, so both overloads are
                // covered.
                Assert.True(service.ConfirmChanges(confirmed.Id));
                Assert.True(service.CancelChanges(cancelled));

                // Confirming sets ChangesConfirmed; cancelling leaves it false.
                Assert.True(confirmed.ChangesConfirmed);
                Assert.False(cancelled.ChangesConfirmed);
            }
        }

        [Fact]
        public void AnUnknownOrderOrARefusalAnswersFalseOrThrows()
        {
            using (var test = new TestHost())
            {
                var service = new DeliveryChangesConfirmationService(test.Host, test.Log);
                var order = test.AddDelivery(1);

                // An unknown id and an order with no pending changes both answer false; with true
                // as the third argument, the same cases throw InvalidOperationException instead.
                Assert.False(service.CancelChanges(Guid.NewGuid()));
                Assert.False(service.ConfirmChanges(order));
                Assert.Throws<InvalidOperationException>(() => service.ConfirmChanges(Guid.NewGuid(), null, true));
                Assert.Throws<InvalidOperationException>(() => service.CancelChanges(order, null, true));
            }
        }
    }
}
