// Stand-in for the host program (the POS front application), which is not rebuilt here: it holds
// users, delivery orders with their external data, the restaurant, cafe sessions, screens, buttons
// and error messages in memory. Every change it makes raises DeliveryOrderChanged synchronously.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Stubs
{
    /// <summary>
    /// Keeps users, delivery orders, cafe sessions and named notification subjects in memory behind
    /// one lock, and answers the plug-in's IOperationService and INotificationService calls from
    /// that state. The operator-side methods (adding, changing, locking or removing orders, opening
    /// cafe sessions, showing screens, sending notifications) drive the same state and subjects the
    /// plug-in observes. Plug-in writes go through Edit, which finds the order, throws
    /// EntityAlreadyInUseException while LockedBy is set and then applies the change through
    /// Change. An edit session only queues changes, and SubmitChanges applies them one order at a
    /// time. Subjects are raised after the lock is released, on the caller's thread.
    /// </summary>
    public sealed class InMemoryHost : IOperationService, INotificationService
    {
        private readonly object sync = new object();
        private readonly IViewManager viewManager;
        private readonly List<User> users = new List<User>();
        private readonly List<DeliveryOrder> orders = new List<DeliveryOrder>();
        private readonly List<CafeSession> cafeSessions = new List<CafeSession>();
        private readonly Dictionary<string, Subject<string>> externalNotifications = new Dictionary<string, Subject<string>>();
        private readonly Subject<EntityChangedEventArgs<IDeliveryOrder>> deliveryOrderChanged = new Subject<EntityChangedEventArgs<IDeliveryOrder>>();
        private readonly Subject<IScreen> screenChanged = new Subject<IScreen>();
        private readonly Subject<(IReceiptPrinter printer, IViewManager viewManager)> cafeSessionOpening = new Subject<(IReceiptPrinter, IViewManager)>();

        public InMemoryHost(IViewManager viewManager)
        {
            this.viewManager = viewManager;
        }

        public Restaurant Restaurant { get; } = new Restaurant();

        public User CurrentUser { get; set; }

        public ConcurrentQueue<string> ErrorMessages { get; } = new ConcurrentQueue<string>();

        public List<(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback)> Buttons { get; } =
            new List<(string, Action<(IViewManager, IReceiptPrinter)>)>();

        public IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged => deliveryOrderChanged;

        public IObservable<IScreen> ScreenChanged => screenChanged;

        public IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionOpening => cafeSessionOpening;

        #region Operator actions

        public User AddUser(string name, params string[] publicExternalDataKeys)
        {
            var user = new User { Name = name };
            foreach (var key in publicExternalDataKeys)
                user.PublicExternalData[key] = "";
            lock (sync)
                users.Add(user);
            return user;
        }

        public DeliveryOrder AddDeliveryOrder(DeliveryOrder order)
        {
            lock (sync)
                orders.Add(order);
            deliveryOrderChanged.OnNext(new EntityChangedEventArgs<IDeliveryOrder>(order, EntityEventType.INSERT));
            return order;
        }

        /// <summary>
        /// A change made on this terminal by the operator, or by the cloud to the external data.
        /// </summary>
        public void Change(DeliveryOrder order, Action<DeliveryOrder> change)
        {
            lock (sync)
                change(order);
            deliveryOrderChanged.OnNext(new EntityChangedEventArgs<IDeliveryOrder>(order, EntityEventType.UPDATE));
        }

        public void Remove(DeliveryOrder order)
        {
            lock (sync)
                orders.Remove(order);
            deliveryOrderChanged.OnNext(new EntityChangedEventArgs<IDeliveryOrder>(order, EntityEventType.REMOVE));
        }

        /// <summary>
        /// Another terminal opens the order: edits throw EntityAlreadyInUseException until Unlock.
        /// </summary>
        public void Lock(DeliveryOrder order, string terminalName, IUser user) => Change(order, o => o.LockedBy = (terminalName, user));

        public void Unlock(DeliveryOrder order) => Change(order, o => o.LockedBy = null);

        public void OpenCafeSession(DateTime openTime)
        {
            lock (sync)
                cafeSessions.Add(new CafeSession { OpenTime = openTime });
            cafeSessionOpening.OnNext((null, viewManager));
        }

        public void ShowScreen(IScreen screen) => screenChanged.OnNext(screen);

        public void SendExternalNotification(string name, string message) => ExternalNotifications(name).OnNext(message);

        #endregion

        #region IOperationService

        /// <summary>
        /// includeDeleted is ignored, and Remove takes orders out of the list, so removed orders
        /// are never returned here, even when the host would be asked to include deleted ones.
        /// </summary>
        public IReadOnlyList<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted)
        {
            lock (sync)
                return orders.ToList();
        }

        public IDeliveryOrder GetDeliveryOrderById(Guid orderId) =>
            TryGetDeliveryOrderById(orderId) ?? throw new InvalidOperationException($"Delivery order {orderId} not found.");

        public IDeliveryOrder TryGetDeliveryOrderById(Guid orderId) => Find(orderId);

        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            lock (sync)
                return ((DeliveryOrder)order).ExternalData.TryGetValue(key, out var value) ? value : null;
        }

        public IReadOnlyList<IUser> GetUsers(bool includeDeleted)
        {
            lock (sync)
                return users.ToList();
        }

        public IUser GetUserById(Guid userId) =>
            TryGetUserById(userId) ?? throw new InvalidOperationException($"User {userId} not found.");

        public IUser TryGetUserById(Guid userId)
        {
            lock (sync)
                return users.FirstOrDefault(u => u.Id == userId);
        }

        public IUser GetCurrentUser() => CurrentUser;

        public IRestaurant GetHostRestaurant() => Restaurant;

        public IReadOnlyList<ICafeSession> GetCafeSessions()
        {
            lock (sync)
                return cafeSessions.ToList();
        }

        public ICredentials GetDefaultCredentials() => new Credentials(CurrentUser);

        public ICredentials AuthenticateByUser(IUser user, Guid clientId) => new Credentials((User)user);

        public bool OpenPersonalSession(ICredentials credentials, Guid? roleId, Guid? terminalId) =>
            SetSessionOpen(credentials, true);

        public bool ClosePersonalSession(ICredentials credentials, Guid? terminalId) =>
            SetSessionOpen(credentials, false);

        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            foreach (var group in ((EditSession)editSession).Changes.GroupBy(c => c.orderId))
                Edit(group.Key, order => group.ToList().ForEach(c => c.change(order)));
        }

        public void ChangeDeliveryComment(string comment, IDeliveryOrder order, ICredentials credentials) =>
            Edit(order.Id, o => o.Comment = comment);

        public void SetDeliveryDelivered(IDeliveryOrder order, ICredentials credentials) =>
            Edit(order.Id, o => o.DeliveryStatus = DeliveryStatus.Delivered);

        public void ChangeOrderExternalNumber(string externalNumber, IOrder order, ICredentials credentials) =>
            Edit(order.Id, o => o.ExternalNumber = externalNumber);

        public void AddOrderExternalData(string key, ExternalDataItem item, IOrder order, ICredentials credentials) =>
            Edit(order.Id, o => o.ExternalData[key] = item.Value);

        public void ConfirmDeliveryChangesAtIiko(IDeliveryOrder order, ICredentials credentials) => DecideChanges(order, true);

        public void CancelDeliveryChangesAtIiko(IDeliveryOrder order, ICredentials credentials) => DecideChanges(order, false);

        /// <summary>
        /// Only the message text is queued for inspection; source and displayTime are ignored,
        /// whereas the host shows the message to the operator on its screen.
        /// </summary>
        public void AddErrorMessage(string message, string source, TimeSpan? displayTime = null)
        {
            ErrorMessages.Enqueue(message);
        }

        public (Guid buttonId, IDisposable button) AddButtonToDeliveriesScreen(string caption, bool isChecked, bool isEnabled, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback, string iconGeometry)
        {
            var button = (caption, callback);
            lock (sync)
                Buttons.Add(button);
            return (Guid.NewGuid(), Disposable.Create(() =>
            {
                lock (sync)
                    Buttons.Remove(button);
            }));
        }

        public IObservable<string> GetExternalNotificationSubscription(string name) => ExternalNotifications(name);

        #endregion

        private Subject<string> ExternalNotifications(string name)
        {
            lock (sync)
            {
                if (!externalNotifications.TryGetValue(name, out var subject))
                    externalNotifications[name] = subject = new Subject<string>();
                return subject;
            }
        }

        private DeliveryOrder Find(Guid orderId)
        {
            lock (sync)
                return orders.FirstOrDefault(o => o.Id == orderId);
        }

        /// <summary>
        /// A change made by the plug-in: refused while another terminal holds the order.
        /// </summary>
        private void Edit(Guid orderId, Action<DeliveryOrder> change)
        {
            var order = (DeliveryOrder)GetDeliveryOrderById(orderId);
            lock (sync)
            {
                if (order.LockedBy is (string terminalName, IUser user))
                    throw new EntityAlreadyInUseException($"Delivery order #{order.Number} is in use.", terminalName, user);
            }
            Change(order, change);
        }

        private void DecideChanges(IDeliveryOrder order, bool confirmed)
        {
            var deliveryOrder = (DeliveryOrder)order;
            if (!deliveryOrder.HasChangesToConfirm)
                throw new InvalidOperationException($"Delivery order #{order.Number} has no changes to confirm.");
            Change(deliveryOrder, o =>
            {
                o.HasChangesToConfirm = false;
                o.ChangesConfirmed = confirmed;
            });
        }

        private bool SetSessionOpen(ICredentials credentials, bool open)
        {
            var user = ((Credentials)credentials).User;
            lock (sync)
                user.IsSessionOpen = open;
            return true;
        }
    }

    public sealed class User : IUser
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public bool IsSessionOpen { get; set; }
        public Dictionary<string, string> PublicExternalData { get; } = new Dictionary<string, string>();
        IReadOnlyDictionary<string, string> IUser.PublicExternalData => PublicExternalData;
    }

    public sealed class DeliveryOrder : IDeliveryOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public Guid DeliveryId { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public DeliveryStatus DeliveryStatus { get; set; }
        public IUser Courier { get; set; }
        public string Comment { get; set; }
        public string ProblemComment { get; set; }
        public bool HasProblem { get; set; }
        public Guid? StornedOrderId { get; set; }
        public DateTime? ExpectedDeliverTime { get; set; }
        public DateTime CreateTime { get; set; } = DateTime.Now;
        public string ExternalNumber { get; set; }
        public string OriginName { get; set; }
        public Dictionary<string, string> ExternalData { get; } = new Dictionary<string, string>();
        public bool HasChangesToConfirm { get; set; }
        public bool? ChangesConfirmed { get; set; }
        public (string terminalName, IUser user)? LockedBy { get; set; }
    }

    public sealed class Restaurant : IRestaurant
    {
        public int? CrmId { get; set; }
    }

    public sealed class CafeSession : ICafeSession
    {
        public DateTime OpenTime { get; set; }
    }

    public sealed class Screen : IScreen
    {
    }

    public sealed class DeliveryOrderEditScreen : IDeliveryOrderEditScreen
    {
        public IDeliveryOrder Order { get; set; }
    }

    internal sealed class Credentials : ICredentials
    {
        public User User { get; }

        public Credentials(User user)
        {
            User = user;
        }
    }

    internal sealed class EditSession : IEditSession
    {
        public List<(Guid orderId, Action<DeliveryOrder> change)> Changes { get; } = new List<(Guid, Action<DeliveryOrder>)>();

        public void ChangeDeliveryCourier(bool notifyCourier, IDeliveryOrder order, IUser courier) =>
            Changes.Add((order.Id, o => o.Courier = courier));

        public void ChangeDeliveryProblemStatus(bool hasProblem, IDeliveryOrder order) =>
            Changes.Add((order.Id, o => o.HasProblem = hasProblem));

        public void ChangeDeliveryProblemComment(string problemComment, IDeliveryOrder order) =>
            Changes.Add((order.Id, o => o.ProblemComment = problemComment));

        public void AddOrderExternalData(string key, ExternalDataItem item, IOrder order) =>
            Changes.Add((order.Id, o => o.ExternalData[key] = item.Value));
    }
}
