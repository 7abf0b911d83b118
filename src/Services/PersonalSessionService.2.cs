using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.LogisticsConnectorPlugin.Resources;
using Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces;
using Resto.Front.Api.UI;
using System;
using System.Linq;
using System.Threading.Tasks;
using IConfigService = Resto.Front.Api.LogisticsConnectorPlugin.Services.Interfaces.IConfigService;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Services
{
    /// <summary>
    /// Opens a personal session for the courier service user while the OneSync service is active,
    /// and closes it when it is switched off.
    /// </summary>
    internal class PersonalSessionService : IPersonalSessionService, IDisposable
    {
        private readonly ILog log;

        private readonly IOperationService operationService;

        private readonly IConfigService configService;

        private readonly IIntegrationService integrationService;

        private readonly ILicensingService licensingService;

        private IDisposable authByUserLicenseSubscription;

        private ICredentials iiko3plUserCredentials;

        private IUser iiko3plUser;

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
            integrationService.EcsChanged += OnEcsChanged;
            // On each cafe session opening the service list is refreshed and the session opened
            // again.
            notificationService.CafeSessionOpening.Subscribe(OnCafeSessionOpening);      
        }

        /// <summary>
        /// Слушает изменения ECS и при получении уведомлений от IntegrationService об активации OneSync открывает персональную сессию
        /// </summary>
        private void OnEcsChanged(object sender, EcsChangedEventArgs args)
        {
            if (args.EcsName != IntegrationService.ECS_ONESYNC_NAME)
                return;
            // Reacts to the first appearance of OneSync or a change of its active flag; changes
            // only to the modes are ignored.
            if (args.OldValue == null || args.OldValue.IsActive != args.NewValue.IsActive)
            {
                if (args.NewValue?.IsActive ?? false)
                {
                    log.Info($"{nameof(PersonalSessionService)}: Detected activation of integration with iiko3pl. Attempting to open personal session.");
                    OpenPersonalSessionInternal();
                }
                else
                {
                    log.Info($"{nameof(PersonalSessionService)}: Integration with iiko3pl is not active. personal iiko3pluser session is closing.");
                    ClosePersonalSessionInternal();
                }                   
            }
        }

        private void OnCafeSessionOpening((IReceiptPrinter receiptPrinter, IViewManager viewManager) _)
        {
            log.Info($"{nameof(PersonalSessionService)}: Detected cafe session opening. Forcing ECS list update.");
            // Runs off the notification thread because the refresh makes a blocking network call.
            Task.Run(async () =>
            {
                try
                {
                    await integrationService.UpdateEcsListAsync();
                }
                catch (Exception ex)
                {
                    log.Error($"{nameof(PersonalSessionService)}: Failed to update ECS list on cafe session opening.", ex);
                }
                // Runs even if the refresh failed; the open method checks the cached active state
                // itself.
                OpenPersonalSessionInternal();
            });
        }

        /// <summary>
        /// Закроет персональную сессию для пользователя iiko3pl для возможности управления заказами
        /// </summary>
        private bool ClosePersonalSessionInternal()
        {
            try
            {
                // User and credentials are set only by a successful open in this service, so
                // closing without an earlier open fails.
                if (iiko3plUser == null || iiko3plUserCredentials == null)
                {
                    log.Error($"{nameof(PersonalSessionService)}: User 'iiko3pl' not found. Unable to close personal session.");
                    return false;
                }
                if (!iiko3plUser.IsSessionOpen)
                {
                    log.Warn($"{nameof(PersonalSessionService)}: Personal session is already closed for user 'iiko3pl'.");
                    return true;
                }
                var res = operationService.ClosePersonalSession(iiko3plUserCredentials);
                log.Info($"{nameof(PersonalSessionService)}: Personal session for courier iiko3pl closed with result: {res}");
                return res;
            }
            catch (Exception ex)
            {
                log.Error($"Error occurred while trying to close personal session for user 'iiko3pl'.", ex);
                return false;
            }
        }

        /// <summary>
        /// Откроет персональную сессию для пользователя iiko3pl для возможности управления заказами
        /// </summary>
        private bool OpenPersonalSessionInternal()
        {
            try
            {
                log.Info($"{nameof(PersonalSessionService)}: Trying open personal session for courier iiko3pl...");
                var clientId = configService.Config.ClientId;
                if (authByUserLicenseSubscription == null)
                    authByUserLicenseSubscription = licensingService.AcquireSlot(21057201, clientId);
                if (!integrationService.IsActive(IntegrationService.ECS_ONESYNC_NAME))
                {
                    log.Warn($"{nameof(PersonalSessionService)}: Integration with iiko3pl is not active. Skipping opening personal session.");
                    return false;
                }
                var users = operationService.GetUsers();
                // The courier service user is found by this key in its public external data; the
                // first match is used.
                iiko3plUser = users.FirstOrDefault(u => u.PublicExternalData.ContainsKey("ecs_service_courier"));
                if (iiko3plUser == null)
                {
                    log.Error($"{nameof(PersonalSessionService)}: User 'iiko3pl' not found. Unable to open personal session.");
                    return false;
                }            
                // An already open session counts as success; the credentials stored from an
                // earlier open are left as they were.
                if (iiko3plUser.IsSessionOpen)
                {
                    log.Warn($"{nameof(PersonalSessionService)}: Personal session is already open for user 'iiko3pl'.");
                    return true;
                }
                iiko3plUserCredentials = operationService.AuthenticateByUser(iiko3plUser, clientId);
                var res = operationService.OpenPersonalSession(iiko3plUserCredentials);
                log.Info($"{nameof(PersonalSessionService)}: Personal session for courier iiko3pl opened with result: {res}");
                return res;
            }
            catch (InsufficientLicenseException ex)
            {
                log.Error("Failed to acquire license slot.", ex);
                return false;
            }
            catch (AuthenticationException ex)
            {
                log.Error("Authentication failed for user 'iiko3pl'.", ex);
                return false;
            }
            catch (Exception ex)
            {
                // Only unexpected errors are shown to the user; license and authentication
                // failures are just logged.
                operationService.AddErrorMessage(
                    LogisticsConnectorLocalResource.IikoTransportGetEcsListErrorMessage
                    , LogisticsConnectorLocalResource.ExternalCourierServices);
                log.Error($"Error occurred while trying to open personal session for user 'iiko3pl'.", ex);
                return false;
            }
        }

        public void Dispose()
        {
            authByUserLicenseSubscription?.Dispose();
        }
    }
}
