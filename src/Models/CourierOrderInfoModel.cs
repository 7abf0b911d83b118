/*
 * Holds the display state of one courier ride for an order. Every property except OrderId sets its
 * backing field through BaseViewModel's SetProperty. OrderId is a plain auto-property and bypasses
 * SetProperty.
 */
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.LogisticsConnectorPlugin.ViewModels;
using Resto.Front.Api.LogisticsConnectorPlugin.Models.Interfaces;
using System;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Models
{
    public class CourierOrderInfoModel : BaseViewModel, ICourierOrderInfoModel
    {
        private int orderNumber;
        private RideStatus status;
        private string statusText;
        private string courierName;
        private string phoneNumber;
        /// <summary>
        /// Nullable, so a ride can be shown before any price is known. It stays null until it is
        /// set.
        /// </summary>
        private decimal? ridePrice;
        private bool isTerminalStatus;

        public Guid OrderId { get; set; }

        public int OrderNumber
        {
            get => orderNumber;
            set => SetProperty(ref orderNumber, value);
        }

        public RideStatus Status
        {
            get => status;
            set => SetProperty(ref status, value);
        }

        public string StatusText
        {
            get => statusText;
            set => SetProperty(ref statusText, value);
        }

        public string CourierName
        {
            get => courierName;
            set => SetProperty(ref courierName, value);
        }

        public string PhoneNumber
        {
            get => phoneNumber;
            set => SetProperty(ref phoneNumber, value);
        }

        public decimal? RidePrice
        {
            get => ridePrice;
            set => SetProperty(ref ridePrice, value);
        }

        /// <summary>
        /// Stored on its own. Nothing here derives it from Status, so callers must keep the two in
        /// agreement.
        /// </summary>
        public bool IsTerminalStatus
        {
            get => isTerminalStatus;
            set => SetProperty(ref isTerminalStatus, value);
        }
    }
}
