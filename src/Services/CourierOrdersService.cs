/*
 * Adds a button to the deliveries screen while the integration named by ECS_ONESYNC_NAME is active
 * and removes it when that integration becomes inactive. The constructor adds the button if the
 * integration is already active and then listens to EcsChanged. The handle returned by the
 * deliveries-screen API is kept in courierOrdersButton, and a null field means there is no button.
 * Pressing the button opens a CourierOrdersViewModel dialog and then sends a synthetic Escape key
 * press. Dispose stops listening and removes the button.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using Resto.Front.Api.LogisticsConnectorPlugin.Resources;
using Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces;
using Resto.Front.Api.LogisticsConnectorPlugin.ViewModels;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Services
{
    internal class CourierOrdersService : ICourierOrdersService, IDisposable
    {
        private readonly ILog log;
        private readonly IOperationService operationService;
        private readonly IIntegrationService integrationService;
        private readonly IViewManager viewManager;

        /// <summary>
        /// Disposable handle of the added button; null means no button is currently added,
        /// including after a failed add.
        /// </summary>
        private IDisposable courierOrdersButton;

        /// <summary>
        /// Path markup passed as the icon of the deliveries-screen button.
        /// </summary>
        private const string ExternalCourierOrdersIcon = 
            "M31.3333 0.391667C29.375 0.391667 27.8083 1.95833 27.8083 3.91667C27.8083 5.875 " +
            "29.375 7.44167 31.3333 7.44167C33.2917 7.44167 34.8583 5.875 " +
            "34.8583 3.91667C34.8583 1.95833 33.2917 0.391667 31.3333 0.391667ZM24.2833 6.07083C23.3629 6.07083" +
            " 22.5208 6.44292 21.9333 7.05L14.6875 14.2763C14.0804 14.8833 13.7083 15.6667 13.7083 16.6458C13.7083 17.8796 " +
            "14.3546 18.9175 15.3729 19.5246L21.9333 23.5V33.2917H25.4583V20.5625L21.0521 17.3313L25.5954 12.7292L28.9833 " +
            "17.625H37.2083V14.1H30.9417L27.1425 7.69625C26.5746 6.71708 25.4583 6.07083 24.2833 6.07083ZM19.5833 " +
            "3.91667H5.875C4.79792 3.91667 3.91667 3.03542 3.91667 1.95833C3.91667 0.88125 4.79792 0 5.875 0H25.0471C24.6358 " +
            "0.665833 24.3029 1.39042 24.1267 2.17375C22.4425 2.21292 20.8563 2.83958 19.5833 3.91667ZM9.79167 " +
            "21.5417C4.38667 21.5417 0 25.9283 0 31.3333C0 36.7383 4.38667 41.125 9.79167 41.125C15.1967 41.125 19.5833 " +
            "36.7383 19.5833 31.3333C19.5833 25.9283 15.1967 21.5417 9.79167 21.5417ZM9.79167 38.1875C6.01208 38.1875 " +
            "2.9375 35.1129 2.9375 31.3333C2.9375 27.5538 6.01208 24.4792 9.79167 24.4792C13.5713 24.4792 16.6458 27.5538 " +
            "16.6458 31.3333C16.6458 35.1129 13.5713 38.1875 9.79167 38.1875ZM37.2083 21.5417C31.8033 21.5417 27.4167 25.9283" +
            " 27.4167 31.3333C27.4167 36.7383 31.8033 41.125 37.2083 41.125C42.6133 41.125 47 36.7383 47 31.3333C47 25.9283" +
            " 42.6133 21.5417 37.2083 21.5417ZM37.2083 38.1875C33.4288 38.1875 30.3542 35.1129 30.3542 31.3333C30.3542 27.5538 " +
            "33.4288 24.4792 37.2083 24.4792C40.9879 24.4792 44.0625 27.5538 44.0625 31.3333C44.0625 35.1129 40.9879 38.1875 " +
            "37.2083 38.1875ZM10.4183 19.5833H1.95833C0.877333 19.5833 0 18.7021 0 17.625C0 16.5479 0.877333 15.6667 1.95833 " +
            "15.6667H9.88958C9.85042 15.98 9.79167 16.3129 9.79167 16.6458C9.79167 17.6838 10.0267 18.6825 10.4183 19.5833ZM11.75 " +
            "11.75H3.91667C2.83958 11.75 1.95833 10.8688 1.95833 9.79167C1.95833 8.71458 2.83958 7.83333 3.91667 7.83333H15.6079L11.9263 " +
            "11.4954C11.8479 11.5738 11.75 11.6717 11.75 11.75Z";

        /// <summary>
        /// Win32 virtual-key code and keybd_event flags used to press and then release Escape.
        /// </summary>
        private const byte VK_ESCAPE = 0x1B;
        private const uint KEYEVENTF_KEYDOWN = 0x0000;
        private const uint KEYEVENTF_KEYUP = 0x0002;

        /// <summary>
        /// Win32 API that injects a keyboard event into the system input stream.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        public CourierOrdersService(IViewManager viewManager, IIntegrationService integrationService, IOperationService operationService, ILog log)
        {
            this.log = log;
            this.integrationService = integrationService;
            this.operationService = operationService;
            this.viewManager = viewManager;
            // Checked before subscribing, so an integration that is already active at start gets
            // its button without waiting for a change event.
            if (integrationService.IsActive(IntegrationService.ECS_ONESYNC_NAME))
                AddCourierOrdersButton();

            integrationService.EcsChanged += IntegrationService_EcsChanged;
        }
        
        private void IntegrationService_EcsChanged(object sender, EcsChangedEventArgs args)
        {
            if (args.EcsName != IntegrationService.ECS_ONESYNC_NAME)
                return;
            // Events that leave the active state unchanged are ignored; when OldValue is null the
            // event always proceeds, e.g. a first registration with IsActive false leads to a
            // remove, which does nothing while there is no button.
            if(args.OldValue != null && args.OldValue.IsActive == args.NewValue?.IsActive) 
                return;
            
            // A null NewValue counts as inactive and removes the button.
            if (args.NewValue?.IsActive == true)
            {
                log.Info($"{nameof(CourierOrdersService)}: Detected activation of integration with iiko3pl. Attempting to add button to deliveries screen.");
                AddCourierOrdersButton();
            }
            else
            {
                log.Info($"{nameof(CourierOrdersService)}: Integration with iiko3pl is not active. Deleting button from deliveries screen.");
                RemoveCourierOrdersButton();
            }
        }
        
        private void AddCourierOrdersButton()
        {
            // This guard stops a repeated activation from adding a duplicate button.
            if(courierOrdersButton != null)
                return;
            
            try
            {
                // Of the tuple returned by AddButtonToDeliveriesScreen only Item2 is kept, as the
                // handle that is disposed to remove the button.
                courierOrdersButton = operationService.AddButtonToDeliveriesScreen(
                    LogisticsConnectorLocalResource.ExternalCouriersPluginButtonTitle, false, true, x =>
                    {
                        // The view model is created through the WPF application dispatcher, so it
                        // is constructed on the UI thread even when the callback runs on another
                        // thread.
                        CourierOrdersViewModel courierOrdersViewModel = Application.Current.Dispatcher.Invoke(() =>
                            new CourierOrdersViewModel(viewManager, operationService, log));
                        viewManager.ShowDialog(courierOrdersViewModel);
                        // Runs after ShowDialog returns and presses and releases Escape, which
                        // goes to whichever window then has keyboard focus.
                        SimulateEscKeyPress();
                    }, ExternalCourierOrdersIcon).Item2;
            }
            catch (Exception exc)
            {
                // On failure courierOrdersButton stays null, so a later activation event tries to
                // add the button again.
                log.Error($"{nameof(CourierOrdersService)}: Failed to add button to deliveries screen. Message: {exc.Message}");
            }
        }

        private void RemoveCourierOrdersButton()
        {
            // Clearing the field lets a later activation add the button anew.
            courierOrdersButton?.Dispose();
            courierOrdersButton = null;
        }

        private static void SimulateEscKeyPress()
        {
            keybd_event(VK_ESCAPE, 0, KEYEVENTF_KEYDOWN, UIntPtr.Zero);
            keybd_event(VK_ESCAPE, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
        }

        public void Dispose()
        {
            // Unsubscribing first means no further EcsChanged event reaches this instance to add a
            // button after disposal.
            integrationService.EcsChanged -= IntegrationService_EcsChanged;
            courierOrdersButton?.Dispose();
        }
    }
}
