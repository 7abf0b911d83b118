/*
 * Provides manual test actions that change the last order in the list returned by
 * GetDeliveryOrders(false). They can edit the order's comment, courier and delivered state, its
 * external number, and the 3pl external data that the courier orders window reads. Apart from
 * ShowErrorMessageCommand, each command fetches that list, does nothing when it is empty, and
 * performs one change. Every action runs inside ExecuteAction, which turns any exception into a
 * message box. A ride status picker lists every RideStatus value, and choosing one writes it to
 * the order's status3pl entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.LogisticsConnectorPlugin.Commands;
using Resto.Front.Api.LogisticsConnectorPlugin.Extensions;
using Resto.Front.Api.LogisticsConnectorPlugin.Helpers;
using Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces;

namespace Resto.Front.Api.LogisticsConnectorPlugin.ViewModels
{
    public class TestViewModel : BaseViewModel
    {
        private readonly IDeliveryEditService deliveryEditService;
        private readonly IOperationService operationService;
        /// <summary>
        /// Backing field for the picker. It stays null until a status is set, either by the user or
        /// by InitializeRideStatuses.
        /// </summary>
        private RideStatus? selectedStatus;

        public ICommand ChangeCommentCommand { get; }
        public ICommand SetDeliveredCommand { get; }
        public ICommand ResetCourierCommand { get; }
        public ICommand Reset3plInfoCommand { get; }
        public ICommand ShowErrorMessageCommand { get; set; }
        public ICommand AddExternalNumberCommand { get; set; }
        public ICommand ResetExternalNumberCommand { get; set; }
        public ICommand SetExternalDataCommand { get; set; }
        public ICommand SimulateExternalCancellationCommand { get; set; }
        public ICommand PerformerNotFoundCommand { get; set; }
        /// <summary>
        /// Set once in the constructor to every RideStatus value. The Cast query is lazy, so each
        /// enumeration reads Enum.GetValues again.
        /// </summary>
        public IEnumerable<RideStatus> RideStatuses { get; set; }
        public RideStatus? SelectedStatus
        {
            get => selectedStatus;
            // The result of SetProperty is ignored, so every assignment calls UpdateRideStatus,
            // even one that repeats the current value. Each non-null set therefore writes
            // status3pl to the order.
            set
            {
                SetProperty(ref selectedStatus, value);
                UpdateRideStatus(selectedStatus);
            }
        }

        /// <summary>
        /// Leaves the services null and the commands unset, so bindings to them find null.
        /// </summary>
        public TestViewModel()
        {
        }

        public TestViewModel(
            IDeliveryEditService deliveryEditService,
            IOperationService operationService)
        {
            this.deliveryEditService = deliveryEditService;
            this.operationService = operationService;

            // This command and the next three need only the last order's Id. The null-conditional
            // turns an empty order list into a null Id, and a null Id skips the edit.
            ChangeCommentCommand = new RelayCommand(
                _ =>
                {
                    ExecuteAction(() =>
                    {
                        var orderId = operationService
                            .GetDeliveryOrders(false)
                            .LastOrDefault()?.Id;

                        if (orderId != null)
                        {
                            deliveryEditService.TryChangeDeliveryComment(orderId.Value, "Lada Granta A321AA77, Иван Петров +79998887755");
                        }
                    });
                },
                null);

            // Passes the Id to the delivery edit service's Try method. Its result is not checked
            // here.
            SetDeliveredCommand = new RelayCommand(
                _ =>
                {
                    ExecuteAction(() =>
                    {
                        var orderId = operationService
                            .GetDeliveryOrders(false)
                            .LastOrDefault()?.Id;

                        if (orderId != null)
                        {
                            deliveryEditService.TrySetDeliveryDelivered(orderId.Value);
                        }
                    });
                },
                null);

            ResetCourierCommand = new RelayCommand(
                _ =>
                {
                    ExecuteAction(() =>
                    {
                        var orderId = operationService
                            .GetDeliveryOrders(false)
                            .LastOrDefault()?.Id;

                        if (orderId != null)
                        {
                            deliveryEditService.TryResetDeliveryCourier(orderId.Value);
                        }
                    });
                },
                null);

            // Passes a fixed problem text along with the Id to TryReset3plInfo.
            Reset3plInfoCommand = new RelayCommand(
                _ =>
                {
                    ExecuteAction(() =>
                    {
                        var orderId = operationService
                            .GetDeliveryOrders(false)
                            .LastOrDefault()?.Id;

                        if (orderId != null)
                        {
                            deliveryEditService.TryReset3plInfo(orderId.Value, "problem message");
                        }
                    });
                },
                null);

            // Needs no order. It only adds an error message through the operation service, so it
            // also runs when there are no deliveries.
            ShowErrorMessageCommand = new RelayCommand(
                _ =>
                {
                    ExecuteAction(() =>
                    {
                        operationService.AddErrorMessage("error from api plugin", "test plugin");
                    });
                },
                null);

            // Sets a fixed external number on the last order, using the default credentials.
            AddExternalNumberCommand = new RelayCommand(
                _ =>
                {
                    ExecuteAction(() =>
                    {
                        var order = operationService
                            .GetDeliveryOrders(false)
                            .LastOrDefault();
                        
                        if (order == null)
                            return;

                        operationService.ChangeOrderExternalNumber(
                            "011-022-369",
                            order,
                            operationService.GetDefaultCredentials());
                    });
                },
                null);

            // Makes the same call as AddExternalNumberCommand, but passes null as the number.
            ResetExternalNumberCommand = new RelayCommand(
                _ =>
                {
                    ExecuteAction(() =>
                    {
                        var order = operationService
                            .GetDeliveryOrders(false)
                            .LastOrDefault();
                        
                        if (order == null)
                            return;

                        operationService.ChangeOrderExternalNumber(
                            null,
                            order,
                            operationService.GetDefaultCredentials());
                    });
                },
                null);

            // Stages several 3pl entries in one edit session and applies them with a single
            // SubmitChanges. If any staging call throws, ExecuteAction catches it before
            // SubmitChanges runs, so none of the entries is submitted.
            SetExternalDataCommand = new RelayCommand(
                _ =>
                {
                    ExecuteAction(() =>
                    {
                        var order = operationService
                            .GetDeliveryOrders(false)
                            .LastOrDefault();
                        
                        if (order == null)
                            return;

                        var credentials = operationService.GetDefaultCredentials();
                        var editSession = operationService.CreateEditSession();
                        
                        // The status is stored as the enum name, the same form UpdateRideStatus
                        // writes. The courier orders window reads status3pl, courierName3pl,
                        // courierPhone3pl and estimatePrice3pl; it does not read the extension and
                        // vehicle keys.
                        editSession.AddOrderExternalData(
                            "status3pl",
                            new ExternalDataItem(RideStatus.AcceptedByPerformer.ToString()),
                            order);
                        
                        editSession.AddOrderExternalData(
                            "courierName3pl",
                            new ExternalDataItem("Иван Петров"),
                            order);
                        
                        editSession.AddOrderExternalData(
                            "courierPhone3pl",
                            new ExternalDataItem("79998887755"),
                            order);
                        
                        editSession.AddOrderExternalData(
                            "courierPhoneExtension3pl",
                            new ExternalDataItem("123"),
                            order);
                        
                        editSession.AddOrderExternalData(
                            "courierVehiclePlate3pl",
                            new ExternalDataItem("А321АА77"),
                            order);
                        
                        editSession.AddOrderExternalData(
                            "courierVehicleModel3pl",
                            new ExternalDataItem("Lada Granta"),
                            order);
                        
                        editSession.AddOrderExternalData(
                            "courierVehicleColor3pl",
                            new ExternalDataItem("Белый"),
                            order);
                        
                        // Stored as text with a dot, which the courier orders window parses with
                        // invariant culture to 150.00. When there is no price3pl entry, this
                        // estimate becomes the ride price.
                        editSession.AddOrderExternalData(
                            "estimatePrice3pl",
                            new ExternalDataItem("150.00"),
                            order);

                        operationService.SubmitChanges(editSession, credentials);
                    });
                },
                null);

            // Writes the literal status text "Cancelled" together with a cancellationReason3pl
            // entry, committed in one edit session. The courier orders window does not read the
            // reason.
            SimulateExternalCancellationCommand = new RelayCommand(
                _ =>
                {
                    ExecuteAction(() =>
                    {
                        var order = operationService
                            .GetDeliveryOrders(false)
                            .LastOrDefault();
                        
                        if (order == null)
                            return;

                        var credentials = operationService.GetDefaultCredentials();
                        var editSession = operationService.CreateEditSession();
                        
                        editSession.AddOrderExternalData(
                            "status3pl",
                            new ExternalDataItem("Cancelled"),
                            order);
                        
                        editSession.AddOrderExternalData(
                            "cancellationReason3pl",
                            new ExternalDataItem("Cancelled by courier service"),
                            order);

                        operationService.SubmitChanges(editSession, credentials);
                    });
                },
                null);

            // Writes "PerformerNotFound" as status3pl, one of the statuses the courier orders
            // window treats as terminal.
            PerformerNotFoundCommand = new RelayCommand(
                _ =>
                {
                    ExecuteAction(() =>
                    {
                        var order = operationService.GetDeliveryOrders(false)
                            .LastOrDefault();
                        
                        if (order == null)
                            return;
                
                        var credentials = operationService.GetDefaultCredentials();
                        var editSession = operationService.CreateEditSession();

                        editSession.AddOrderExternalData(
                            "status3pl",
                            new ExternalDataItem("PerformerNotFound"),
                            order);

                        operationService.SubmitChanges(editSession, credentials);
                    });
                },
                null);

            // Runs after every command has been built. It may set SelectedStatus, which
            // immediately triggers a write through UpdateRideStatus.
            InitializeRideStatuses();
        }

        /// <summary>
        /// Preselects the picker with the last order's current 3pl status. The value is assigned
        /// through the SelectedStatus setter, so a non-null status is written straight back to
        /// status3pl unchanged. With no orders, the selection stays null.
        /// </summary>
        private void InitializeRideStatuses()
        {
            RideStatuses = Enum.GetValues(typeof(RideStatus)).Cast<RideStatus>();

            var order = operationService.GetDeliveryOrders(false)
                .LastOrDefault();

            if (order == null)
                return;

            var status = order.GetRideStatus3pl(operationService);
            SelectedStatus = status;
        }
        
        /// <summary>
        /// Returns before touching any order when the status is null, so clearing the picker writes
        /// nothing. Otherwise it writes the enum name, e.g. Cancelled, as status3pl on the last
        /// order. It does this with one direct AddOrderExternalData call and the default
        /// credentials, without an edit session.
        /// </summary>
        private void UpdateRideStatus(RideStatus? status)
        {
            ExecuteAction(() =>
            {
                if (status == null)
                    return;
                        
                var order = operationService.GetDeliveryOrders(false)
                    .LastOrDefault();
                if (order == null)
                    return;
                    
                var credentials = operationService.GetDefaultCredentials();
                        
                operationService.AddOrderExternalData(
                    "status3pl",
                    new ExternalDataItem(status.ToString()),
                    order,
                    credentials);
            });
        }

        /// <summary>
        /// Catches every exception from the action and shows its full text, stack trace included,
        /// in a WPF message box. A failing action therefore does not propagate out of the command
        /// or the SelectedStatus setter.
        /// </summary>
        private void ExecuteAction(Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }
    }
}
