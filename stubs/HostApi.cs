// Stand-in for the host program's plug-in API (namespace Resto.Front.Api), which no registry serves.
// It declares only the members that the plug-in calls; InMemoryHost.cs implements them.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>
    /// The class the host creates to start a plug-in; disposing it stops the plug-in.
    /// </summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    /// <summary>
    /// The host's objects, filled by the host before it creates the plug-in.
    /// </summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static ILog Log { get; set; }
        public static ILicensingService Licensing { get; set; }
        public static IViewManager ViewManager { get; set; }
        public static IPluginIntegrationService Integration { get; set; }
    }

    public interface IPluginIntegrationService
    {
        string GetConfigsDirectoryPath();
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Warn(string message, Exception exception);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface ILicensingService
    {
        /// <summary>
        /// Takes a licence slot of the module for the client; disposing the result frees it.
        /// </summary>
        IDisposable AcquireSlot(int moduleId, Guid clientId);
    }

    /// <summary>
    /// Shows the plug-in's view models over the host's screens; the host knows its own layout.
    /// </summary>
    public interface IViewManager
    {
        void Show(object viewModel, (double left, double top) position);
        void ShowDialog(object viewModel);
        void Close(object viewModel);
        (double left, double top, double right, double bottom) GetClientRect();
        double GetColumnWidth();
        double GetDpiScale();
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged { get; }
        IObservable<IScreen> ScreenChanged { get; }
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionOpening { get; }
    }

    public interface IOperationService
    {
        IReadOnlyList<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted);
        IDeliveryOrder GetDeliveryOrderById(Guid orderId);
        IDeliveryOrder TryGetDeliveryOrderById(Guid orderId);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        IReadOnlyList<IUser> GetUsers(bool includeDeleted);
        IUser GetUserById(Guid userId);
        IUser TryGetUserById(Guid userId);
        IUser GetCurrentUser();
        IRestaurant GetHostRestaurant();
        IReadOnlyList<ICafeSession> GetCafeSessions();
        ICredentials GetDefaultCredentials();
        ICredentials AuthenticateByUser(IUser user, Guid clientId);
        bool OpenPersonalSession(ICredentials credentials, Guid? roleId, Guid? terminalId);
        bool ClosePersonalSession(ICredentials credentials, Guid? terminalId);
        IEditSession CreateEditSession();
        void SubmitChanges(IEditSession editSession, ICredentials credentials);
        void ChangeDeliveryComment(string comment, IDeliveryOrder order, ICredentials credentials);
        void SetDeliveryDelivered(IDeliveryOrder order, ICredentials credentials);
        void ChangeOrderExternalNumber(string externalNumber, IOrder order, ICredentials credentials);
        void AddOrderExternalData(string key, ExternalDataItem item, IOrder order, ICredentials credentials);
        void ConfirmDeliveryChangesAtIiko(IDeliveryOrder order, ICredentials credentials);
        void CancelDeliveryChangesAtIiko(IDeliveryOrder order, ICredentials credentials);
        void AddErrorMessage(string message, string source, TimeSpan? displayTime = null);
        (Guid buttonId, IDisposable button) AddButtonToDeliveriesScreen(string caption, bool isChecked, bool isEnabled, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback, string iconGeometry);
        IObservable<string> GetExternalNotificationSubscription(string name);
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OrderExternalDataExtensions
    {
        public static string TryGetOrderExternalDataByKey(this IOrder order, string key) =>
            PluginContext.Operations.TryGetOrderExternalDataByKey(order, key);
    }
}

namespace Resto.Front.Api.Editors
{
    /// <summary>
    /// Collects changes that SubmitChanges applies together.
    /// </summary>
    public interface IEditSession
    {
        void ChangeDeliveryCourier(bool notifyCourier, IDeliveryOrder order, IUser courier);
        void ChangeDeliveryProblemStatus(bool hasProblem, IDeliveryOrder order);
        void ChangeDeliveryProblemComment(string problemComment, IDeliveryOrder order);
        void AddOrderExternalData(string key, ExternalDataItem item, IOrder order);
    }
}

namespace Resto.Front.Api.UI
{
    public interface IReceiptPrinter
    {
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class FrontApiException : Exception
    {
        public FrontApiException(string message) : base(message) {}
    }

    public class EntityAlreadyInUseException : FrontApiException
    {
        public string LockedTerminalName { get; }
        public IUser LockedUser { get; }

        public EntityAlreadyInUseException(string message, string lockedTerminalName, IUser lockedUser) : base(message)
        {
            LockedTerminalName = lockedTerminalName;
            LockedUser = lockedUser;
        }
    }

    public class EntityModifiedException : FrontApiException
    {
        public EntityModifiedException(string message) : base(message) {}
    }

    public class InsufficientLicenseException : FrontApiException
    {
        public InsufficientLicenseException(string message) : base(message) {}
    }

    public class AuthenticationException : FrontApiException
    {
        public AuthenticationException(string message) : base(message) {}
    }
}
