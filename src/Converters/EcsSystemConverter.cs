using System;
using iikoTransport.EmployeesService.Contracts.FrontPlugin;
using iikoTransport.EmployeesService.Contracts.FrontPlugin.OneSync;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.LogisticsConnectorPlugin.Services;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Converters
{
    /// <summary>
    /// Reads a BaseEcsSystem as the contract class that its "Type" field names, so that the
    /// IntegrationService key of a system is its kind.
    /// </summary>
    internal class EcsSystemConverter : JsonConverter
    {
        public override bool CanWrite => false;

        /// <summary>
        /// Only the abstract base: the concrete classes are filled by the serializer itself.
        /// </summary>
        public override bool CanConvert(Type objectType) => objectType == typeof(BaseEcsSystem);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            var json = JObject.Load(reader);
            var kind = json.Value<string>("Type");
            BaseEcsSystem ecsSystem;
            switch (kind)
            {
                case IntegrationService.ECS_ONESYNC_NAME:
                    ecsSystem = new OneSyncEcsSystem();
                    break;
                case IntegrationService.YANDEX_NAME:
                    ecsSystem = new YandexEcsSystem();
                    break;
                default:
                    throw new JsonSerializationException($"Unknown ECS kind '{kind}'.");
            }

            serializer.Populate(json.CreateReader(), ecsSystem);
            return ecsSystem;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
