/*
 * Opens or closes the personal session of a courier user, depending on whether the OneSync
 * delivery system is active. The service reacts to IntegrationService.EcsUpdated. When a cafe
 * session opens, it starts an ECS list refresh in the background, and that refresh raises
 * EcsUpdated when it succeeds. The courier is first found by a marker key in the users' external
 * data and is then found again by the cached Id on each later call. A license slot and the
 * courier's credentials are obtained on the first open or close and then reused. All errors are
 * logged rather than thrown. An unexpected failure while opening also shows an error message to
 * the user.
 */
using System;
using System.Linq;
using iikoTransport.EmployeesService.Contracts.FrontPlugin;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.LogisticsConnectorPlugin.Resources;
using Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Services
{
    /// <summary>
    /// Сервис, который отвечает за автоматическое открытие/закрытие смены курьера
    /// при включении/выключении интеграции 
    /// </summary>
    internal class PersonalSessionService : IPersonalSessionService, IDisposable
    {
        /// <summary>
        /// Маркер, по которому плагин отличает курьера iiko3pl от остальных
        /// </summary>
        private const string CourierMarker = "ecs_service_courier";

        /// <summary>
        /// Used only in log text.
        /// </summary>
        private const string Iiko3Pl = "iiko3pl";

        private readonly ILog log;
        
        private readonly IOperationService operationService;
        
        private readonly IConfigService configService;
        
        private readonly IIntegrationService integrationService;
        
        private readonly ILicensingService licensingService;
        
        /// <summary>
        /// Set by the first GetCourierCredentials call and released in Dispose.
        /// </summary>
        private IDisposable authByUserLicenseSubscription;

        private readonly IDisposable cafeSessionOpeningSubscription;

        /// <summary>
        /// Cached after the first successful authentication and reused for every later open and
        /// close.
        /// </summary>
        private ICredentials iiko3PlUserCredentials;

        /// <summary>
        /// Reassigned by each TryResolveCourierUser call, so IsSessionOpen is read from a freshly
        /// fetched user.
        /// </summary>
        private IUser iiko3PlUser;

        public PersonalSessionService(
            ILicensingService licensingService,
            IIntegrationService integrationService,
            IOperationService operationService,
            INotificationService notificationService,
            IConfigService configService,
            ILog log)
        {
            this.log = log;
            this.operationService = operationService;
            this.configService = configService; 
            this.integrationService = integrationService;
            this.licensingService = licensingService;

            // Both subscriptions are undone in Dispose.
            integrationService.EcsUpdated += OnEcsUpdated;
            cafeSessionOpeningSubscription = notificationService.CafeSessionOpening.Subscribe(OnCafeSessionOpening);
        }

        /// <summary>
        /// Выполняет повторную проверку состояния активности систем доставки на обновлении каждой системы
        /// </summary>
        private void OnEcsUpdated(object sender, EventArgs args)
        {
            // IsActive is also false when no OneSync system is stored, so a list without it closes
            // the courier's session.
            if (integrationService.IsActive(IntegrationService.ECS_ONESYNC_NAME))
            {
                log.Info("PersonalSessionService: Detected activation of integration with 'iiko3pl'. Attempting to open personal session.");
                OpenPersonalSessionInternal();
            }
            else
            {
                log.Info("PersonalSessionService: Integration with 'iiko3pl' is not active. personal session is closing.");
                ClosePersonalSessionInternal();
            }
        }

        private void OnCafeSessionOpening((IReceiptPrinter printer, IViewManager viewManager) x)
        {
            log.Info("PersonalSessionService: Detected cafe session opening. Forcing ECS list update.");
            // Runs on the thread pool so the notification handler returns at once. The task is
            // discarded, so its exception is caught and logged here.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await integrationService.UpdateEcsListAsync();
                }
                catch (Exception ex)
                {
                    log.Error("PersonalSessionService: Failed to update ECS list on cafe session opening.", ex);
                }
            });
        }

        /// <summary>
        /// Закрывает личную сессию курьера iiko3pl, если она была активна.
        /// </summary>
        private void ClosePersonalSessionInternal()
        {
            try
            {
                log.Info("PersonalSessionService: Trying close personal session for courier 'iiko3pl'...");

                // On the first call the cached user is null, so the lookup falls back to the
                // marker search. Later calls fetch the user by the stored Id.
                if (!TryResolveCourierUser(iiko3PlUser?.Id))
                {
                    return;
                }

                // If no session is open there is nothing to close, and no license slot or
                // credentials are requested.
                if (!iiko3PlUser.IsSessionOpen)
                {
                    log.Warn("PersonalSessionService: Personal session is already closed for user 'iiko3pl'.");
                    return;
                }

                var credentials = GetCourierCredentials();
                var result = operationService.ClosePersonalSession(credentials, null);
                log.Info($"{nameof(PersonalSessionService)}: Personal session for courier '{Iiko3Pl}' closed with result: {result}");
            }
            catch (InsufficientLicenseException liEx)
            {
                log.Error("Failed to acquire license slot.", liEx);
            }
            catch (AuthenticationException authEx)
            {
                log.Error("Authentication failed for user 'iiko3pl'.", authEx);
            }
            catch (Exception e)
            {
                log.Error("Error occurred while trying to close personal session for user 'iiko3pl'.", e);
            }
        }

        private void OpenPersonalSessionInternal()
        {

            try
            {
                log.Info("PersonalSessionService: Trying open personal session for courier 'iiko3pl'...");

                if (!TryResolveCourierUser(iiko3PlUser?.Id))
                {
                    return; 
                }

                // Skipping an already open session avoids a second open call for the same user.
                if (iiko3PlUser.IsSessionOpen)
                {
                    log.Warn("PersonalSessionService: Personal session is already open for user 'iiko3pl'.");
                    return;
                }

                bool result = operationService.OpenPersonalSession(GetCourierCredentials(), null, null);
                log.Info($"{nameof(PersonalSessionService)}: Personal session for courier '{Iiko3Pl}' opened with result: {result}");
            }
            catch (InsufficientLicenseException liEx)
            {
                log.Error("Failed to acquire license slot.", liEx);
            }
            catch (AuthenticationException authEx)
            {
                log.Error("Authentication failed for user 'iiko3pl'.", authEx);
            }
            catch (Exception e)
            {
                // Only the open path shows this message to the user. The close path just logs the
                // error.
                operationService.AddErrorMessage(
                    LogisticsConnectorLocalResource.IikoTransportGetEcsListErrorMessage,
                    LogisticsConnectorLocalResource.ExternalCourierServices);
                log.Error("Error occurred while trying to open personal session for user 'iiko3pl'.", e);
            }
        }

        /// <summary>
        /// Находит пользователя-курьера по известному идентификатору,
        /// а если он не известен - по маркеру во внешних данных сотрудников
        /// </summary>
        private bool TryResolveCourierUser(Guid? userId = null)
        {
            if (userId.HasValue)
            {
                // If the Id is no longer found, the cached user becomes null, and the next call
                // searches by marker again.
                iiko3PlUser = operationService.TryGetUserById(userId.Value);
            }
            else
            {
                // The first user whose PublicExternalData contains the marker key is chosen. If no
                // user has the key, the result is null and the caller stops.
                iiko3PlUser = operationService
                    .GetUsers(false)
                    .FirstOrDefault(u => u.PublicExternalData.ContainsKey(CourierMarker));
            }

            if (iiko3PlUser == null)
            {
                log.Error("PersonalSessionService: User 'iiko3pl' not found.");
                return false;
            }

            return true;
        }

        private ICredentials GetCourierCredentials()
        {
            var clientId = configService.Config.ClientId;

            // The slot is acquired once and kept until Dispose, even when the following
            // authentication fails.
            if (authByUserLicenseSubscription == null)
            {
                authByUserLicenseSubscription = licensingService.AcquireSlot(21057201, clientId);
            }

            // Authentication runs only while no credentials are cached. After that, the first
            // result is returned even if a different courier user is found later.
            return iiko3PlUserCredentials ?? (iiko3PlUserCredentials = operationService.AuthenticateByUser(iiko3PlUser, clientId));
        }

        public void Dispose()
        {
            // Stops reacting to list updates and cafe session openings and releases the license
            // slot, if one was taken.
            integrationService.EcsUpdated -= OnEcsUpdated;
            cafeSessionOpeningSubscription.Dispose();
            authByUserLicenseSubscription?.Dispose();
        }
    }
}
