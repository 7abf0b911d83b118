// Stand-in for the cloud that the plug-in calls through CloudApiClient, which can't be had here.
// It answers JSON computed from its own state and the request; nothing is canned.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using iikoTransport.EmployeesService.Contracts.FrontPlugin;
using iikoTransport.EmployeesService.Contracts.FrontPlugin.OneSync;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;

namespace Stubs
{
    public sealed class InMemoryCloud
    {
        private readonly IOperationService host;
        private readonly object sync = new object();

        /// <summary>
        /// The host whose delivery orders the cloud receives.
        /// </summary>
        public InMemoryCloud(IOperationService host)
        {
            this.host = host;
        }

        /// <summary>
        /// While set, every call fails with ExchangeDisabledException.
        /// </summary>
        public bool ExchangeDisabled { get; set; }

        /// <summary>
        /// The courier services that GetEcsList answers.
        /// </summary>
        public List<BaseEcsSystem> EcsSystems { get; } = new List<BaseEcsSystem>();

        /// <summary>
        /// Orders of the host that have not reached the cloud yet.
        /// </summary>
        public HashSet<Guid> OrdersNotReceived { get; } = new HashSet<Guid>();

        /// <summary>
        /// Rides by order id: null while booked, the reason once cancelled.
        /// </summary>
        public ConcurrentDictionary<Guid, string> Rides { get; } = new ConcurrentDictionary<Guid, string>();

        /// <summary>
        /// Banner clicks received, by CrmId and day.
        /// </summary>
        public ConcurrentDictionary<(int crmId, string date), JToken> BannerClicks { get; } = new ConcurrentDictionary<(int, string), JToken>();

        /// <summary>
        /// Every route called, in order.
        /// </summary>
        public ConcurrentQueue<string> Calls { get; } = new ConcurrentQueue<string>();

        public string Answer(string route, string requestJson)
        {
            lock (sync)
            {
                Calls.Enqueue(route);
                var request = JToken.Parse(requestJson);
                switch (route)
                {
                    case "PluginsEmployees/GetEcsList":
                        return GetEcsList();
                    case "PluginsOneSyncEcs/CreateDelivery":
                        return CreateDelivery(request["OrderId"].ToObject<Guid>());
                    case "PluginsOneSyncEcs/CancelDelivery":
                        return CancelDelivery(request["OrderId"].ToObject<Guid>(), request.Value<string>("Reason"));
                    case "api/internal/onesync/banner-clicks":
                        return StoreBannerClicks(request.Value<int>("CrmId"), request.Value<string>("Date"), request["Data"]);
                    default:
                        throw new InvalidOperationException($"Unknown route '{route}'.");
                }
            }
        }

        /// <summary>
        /// Each system carries the field Type that names its kind.
        /// </summary>
        private string GetEcsList()
        {
            var systems = EcsSystems.Select(system =>
            {
                var json = JObject.FromObject(system);
                json["Type"] = system.GetType().Name.Replace("EcsSystem", "");
                return json;
            });
            return new JObject { ["EcsInfo"] = new JArray(systems) }.ToString();
        }

        private string CreateDelivery(Guid orderId)
        {
            var response = new CreateDeliveryResponse();
            if (OrdersNotReceived.Contains(orderId) || host.TryGetDeliveryOrderById(orderId) == null)
            {
                response.Status = "OrderNotFound";
                response.HttpStatusCode = 404;
                response.ErrorMessage = $"Order {orderId} not found.";
            }
            else
            {
                Rides[orderId] = null;
                response.Success = true;
                response.Status = "Created";
            }
            return JsonConvert.SerializeObject(response);
        }

        private string CancelDelivery(Guid orderId, string reason)
        {
            var response = new CancelDeliveryResponse();
            if (Rides.TryGetValue(orderId, out var cancellation) && cancellation == null)
            {
                Rides[orderId] = reason;
                response.Success = true;
            }
            else
            {
                response.ErrorMessage = $"No ride is booked for order {orderId}.";
            }
            return JsonConvert.SerializeObject(response);
        }

        private string StoreBannerClicks(int crmId, string date, JToken data)
        {
            if (BannerClicks.ContainsKey((crmId, date)))
                return new JObject { ["Success"] = false, ["ErrorMessage"] = $"Clicks of {date} are already stored." }.ToString();

            BannerClicks[(crmId, date)] = data;
            return new JObject { ["Success"] = true }.ToString();
        }
    }
}
