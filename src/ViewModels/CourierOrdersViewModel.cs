/*
 * Backs a window that lists the delivery orders handled by external couriers since the latest cafe
 * session opened, with sorting and a price-warning dialog. The constructor restores the sort
 * toggles from static fields and starts LoadOrdersAsync. That method runs GetOrders on a worker
 * thread, replaces Orders with the result and reapplies the saved sort. GetOrders builds one
 * CourierOrderInfoModel from each order's 3pl external data. Each sort command clears the other
 * two toggles and calls ApplySort, which sorts the collection's default view and copies the sort
 * state into static fields, so the next window of this kind opens with the same ordering.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using System.ComponentModel;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.LogisticsConnectorPlugin.Commands;
using Resto.Front.Api.LogisticsConnectorPlugin.Extensions;
using Resto.Front.Api.LogisticsConnectorPlugin.Helpers;
using Resto.Front.Api.LogisticsConnectorPlugin.Models;
using Resto.Front.Api.LogisticsConnectorPlugin.Resources;
using Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces;

namespace Resto.Front.Api.LogisticsConnectorPlugin.ViewModels
{
    public class CourierOrdersViewModel : BaseViewModel
    {
        /// <summary>
        /// Replaced as a whole by LoadOrdersAsync rather than filled item by item, so any sort has
        /// to be applied again to the new collection's default view.
        /// </summary>
        private ObservableCollection<CourierOrderInfoModel> orders = new ObservableCollection<CourierOrderInfoModel>();
        public ObservableCollection<CourierOrderInfoModel> Orders
        {
            get => orders;
            set => SetProperty(ref orders, value);
        }

        public ICommand CloseCommand { get; }

        /// <summary>
        /// Static, so shared by every instance in the process: the last sort chosen in one window
        /// is restored by the next. Before any sort has been chosen, the list is ordered by order
        /// number, descending, with the number toggle false and the other two null.
        /// </summary>
        private static string savedSortProperty = nameof(CourierOrderInfoModel.OrderNumber);
        private static ListSortDirection savedSortDirection = ListSortDirection.Descending;
        private static bool? savedIsCheckedSortByNumber = false;
        /// <summary>
        /// Per-window toggle states. For its column, true gives ascending order and false or null
        /// give descending. The sort methods set the toggles of the other columns to null.
        /// </summary>
        private bool? isCheckedSortByNumber;
        private bool? isCheckedSortByStatus;
        private bool? isCheckedSortByRidePrice;
        private static bool? savedIsCheckedSortByStatus;
        private static bool? savedIsCheckedSortByRidePrice;
        private readonly IOperationService operationService;
        private readonly IViewManager viewManager;
        private readonly ILog log;

        public ICommand SortByNumberCommand { get; }
        public ICommand SortByStatusCommand { get; }
        public ICommand SortByRidePriceCommand { get; }
        public ICommand ShowPriceWarningCommand { get; }

        public bool? IsCheckedSortByNumber
        {
            get => isCheckedSortByNumber;
            set => SetProperty(ref isCheckedSortByNumber, value);
        }

        public bool? IsCheckedSortByStatus
        {
            get => isCheckedSortByStatus;
            set => SetProperty(ref isCheckedSortByStatus, value);
        }

        public bool? IsCheckedSortByRidePrice
        {
            get => isCheckedSortByRidePrice;
            set => SetProperty(ref isCheckedSortByRidePrice, value);
        }

        /// <summary>
        /// Starts true so the progress bar shows until the first load ends. The parameterless
        /// constructor never loads, so there it stays true.
        /// </summary>
        private bool isShowProgressBar = true;
        public bool IsShowProgressBar
        {
            get => isShowProgressBar;
            set => SetProperty(ref isShowProgressBar, value);
        }

        /// <summary>
        /// Leaves the services null, binds every command to a no-op and starts no load, so Orders
        /// stays empty.
        /// </summary>
        public CourierOrdersViewModel()
        {
            CloseCommand = new RelayCommand(_ => { }, null);
            SortByNumberCommand = new RelayCommand(_ => { }, null);
            SortByStatusCommand = new RelayCommand(_ => { }, null);
            SortByRidePriceCommand = new RelayCommand(_ => { }, null);
            ShowPriceWarningCommand = new RelayCommand(_ => { }, null);
        }

        public CourierOrdersViewModel(
            IViewManager viewManager,
            IOperationService operationService,
            ILog log)
        {
            this.operationService = operationService;
            this.viewManager = viewManager;
            this.log = log;
            Title = LogisticsConnectorLocalResource.ExternalCourierOrdersWindowTitle;

            CloseCommand = new RelayCommand(
                _ =>
                {
                    viewManager.Close(this);
                },
                null);

            // Restores the toggle states saved by an earlier window. ApplySort at the end of the
            // load copies these same flags back to the static fields.
            IsCheckedSortByNumber = savedIsCheckedSortByNumber;
            IsCheckedSortByStatus = savedIsCheckedSortByStatus;
            IsCheckedSortByRidePrice = savedIsCheckedSortByRidePrice;

            // Not awaited, since the method returns void. Control comes back here once the worker
            // task has been started, and the rest of the load runs later.
            LoadOrdersAsync();

            SortByNumberCommand = new RelayCommand(_ => SortByNumber(), null);
            SortByStatusCommand = new RelayCommand(_ => SortByStatus(), null);
            SortByRidePriceCommand = new RelayCommand(_ => SortByRidePrice(), null);
            ShowPriceWarningCommand = new RelayCommand(_ => ShowPriceWarning(), null);
        }

        /// <summary>
        /// Sorts through the WPF default view of the current Orders collection, so only the
        /// displayed order changes and the collection keeps its own order. A single sort key
        /// replaces any earlier ones. It then records the key, the direction and all three toggles
        /// in the static fields for the next window.
        /// </summary>
        private void ApplySort(string propertyName, ListSortDirection direction)
        {
            var view = CollectionViewSource.GetDefaultView(Orders);
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(new SortDescription(propertyName, direction));
            view.Refresh();

            savedSortProperty = propertyName;
            savedSortDirection = direction;
            savedIsCheckedSortByNumber = IsCheckedSortByNumber;
            savedIsCheckedSortByStatus = IsCheckedSortByStatus;
            savedIsCheckedSortByRidePrice = IsCheckedSortByRidePrice;
        }

        private void SortByNumber()
        {
            // A true toggle gives ascending and false or null gives descending. The other two
            // toggles are cleared before ApplySort, so the saved state marks only this column.
            var direction = isCheckedSortByNumber == true ? ListSortDirection.Ascending : ListSortDirection.Descending;
            IsCheckedSortByStatus = null;
            IsCheckedSortByRidePrice = null;
            ApplySort(nameof(CourierOrderInfoModel.OrderNumber), direction);
        }

        private void SortByStatus()
        {
            // Same rule as SortByNumber, keyed on Status.
            var direction = isCheckedSortByStatus == true ? ListSortDirection.Ascending : ListSortDirection.Descending;
            IsCheckedSortByNumber = null;
            IsCheckedSortByRidePrice = null;
            ApplySort(nameof(CourierOrderInfoModel.Status), direction);
        }

        private void SortByRidePrice()
        {
            // Same rule as SortByNumber, keyed on the parsed decimal RidePrice, so prices compare
            // as numbers and not as text.
            var direction = isCheckedSortByRidePrice == true ? ListSortDirection.Ascending : ListSortDirection.Descending;
            IsCheckedSortByNumber = null;
            IsCheckedSortByStatus = null;
            ApplySort(nameof(CourierOrderInfoModel.RidePrice), direction);
        }

        /// <summary>
        /// Parses with invariant culture, so the decimal separator must be '.'. "150.00" gives
        /// 150.00, and "1,250.50" gives 1250.50 because NumberStyles.Any accepts thousands
        /// separators. Null, blank or unparsable text gives null instead of throwing.
        /// </summary>
        private static decimal? ParseRidePrice(string ridePrice)
        {
            if (string.IsNullOrWhiteSpace(ridePrice))
                return null;
            return decimal.TryParse(ridePrice, NumberStyles.Any, CultureInfo.InvariantCulture, out var result) ? result : (decimal?)null;
        }

        /// <summary>
        /// Shows the localized price warning through ShowDialog with an empty title. The dialog
        /// closes itself through the same view manager.
        /// </summary>
        private void ShowPriceWarning()
        {
            var message = new MessageBoxViewModel(
                string.Empty, 
                LogisticsConnectorLocalResource.PriceWarningMessage,
                viewManager);
            viewManager.ShowDialog(message);
        }

        /// <summary>
        /// Because the method is async void, no exception can reach the caller. Any failure in
        /// GetOrders or in sorting is caught here, logged with the exception, and reported with a
        /// dialog, and the previous Orders is kept. The finally block hides the progress bar on
        /// both paths.
        /// </summary>
        private async void LoadOrdersAsync()
        {
            IsShowProgressBar = true;

            try
            {
                var orders = await Task.Run(() => GetOrders());
                // When the load was started on the UI thread, execution resumes there after the
                // await, so the collection and its WPF view are created and sorted on that thread.
                Orders = new ObservableCollection<CourierOrderInfoModel>(orders);
                ApplySort(savedSortProperty, savedSortDirection);
            }
            catch (Exception ex)
            {
                var message = new MessageBoxViewModel(
                    string.Empty,
                    LogisticsConnectorLocalResource.LoadExternalCourierOrdersErrorMessage,
                    viewManager);
                log.Error("Failed to load external courier orders: " + ex.Message, ex);
                viewManager.ShowDialog(message);
            }
            finally
            {
                IsShowProgressBar = false;
            }
        }

        /// <summary>
        /// Runs on a worker thread. Only the most recently opened cafe session counts, and with no
        /// session at all the result is empty. An order is listed only when its courier is external
        /// and the order was created at or after that session opened. For example, with a session
        /// opened at 09:00, an order created at 08:59 is left out.
        /// </summary>
        private List<CourierOrderInfoModel> GetOrders()
        {
            var cafeSessionOpenTime = operationService
                .GetCafeSessions()
                .OrderByDescending(s => s.OpenTime)
                .FirstOrDefault()?.OpenTime;

            if (cafeSessionOpenTime == null)
            {
                return new List<CourierOrderInfoModel>();
            }

            var deliveryOrders = operationService.GetDeliveryOrders(false);

            return deliveryOrders
                .Where(deliveryOrder => deliveryOrder.Courier?.IsExternalCourier() == true)
                .Where(deliveryOrder => deliveryOrder.CreateTime >= cafeSessionOpenTime.Value)
                .Select(deliveryOrder =>
                {
                    // Each field below falls back when its external-data value is null or empty.
                    var rideStatus3pl = deliveryOrder.TryGetOrderExternalDataByKey("status3pl");
                    var courierName3pl = deliveryOrder.TryGetOrderExternalDataByKey("courierName3pl");
                    var courierPhoneNumber3pl = deliveryOrder.TryGetOrderExternalDataByKey("courierPhone3pl");
                    var actualPrice = deliveryOrder.TryGetOrderExternalDataByKey("price3pl");
                    var estimatePrice = deliveryOrder.TryGetOrderExternalDataByKey("estimatePrice3pl");
                    
                    // Берем price3pl если есть, иначе estimatePrice3pl
                    var ridePrice = !string.IsNullOrEmpty(actualPrice) ? actualPrice : estimatePrice;

                    // If ConvertFrom throws, this order gets Undefined and the rest of the list
                    // still loads. Empty text gives Undefined without calling it.
                    RideStatus status;
                    try
                    {
                        status = !string.IsNullOrEmpty(rideStatus3pl)
                            ? RideStatusHelper.ConvertFrom(rideStatus3pl)
                            : RideStatus.Undefined;
                    }
                    catch
                    {
                        status = RideStatus.Undefined;
                    }

                    // These six statuses count as final. Every other value, including Undefined,
                    // leaves IsTerminalStatus false.
                    var isTerminalStatus = status == RideStatus.PerformerNotFound ||
                                           status == RideStatus.Cancelled ||
                                           status == RideStatus.Completed ||
                                           status == RideStatus.Arrived ||
                                           status == RideStatus.Delivered ||
                                           status == RideStatus.Failed;

                    // The courier name uses the 3pl value first, then the courier's own name, then
                    // an empty string. A missing phone becomes empty, but a missing or unparsable
                    // price stays null.
                    return new CourierOrderInfoModel
                    {
                        OrderNumber = deliveryOrder.Number,
                        CourierName = string.IsNullOrEmpty(courierName3pl) ? deliveryOrder.Courier?.Name ?? string.Empty : courierName3pl,
                        PhoneNumber = courierPhoneNumber3pl ?? string.Empty,
                        Status = status,
                        StatusText = status.ToUserString(),
                        RidePrice = ParseRidePrice(ridePrice),
                        IsTerminalStatus = isTerminalStatus
                    };
                })
                .ToList();
        }
    }
}
