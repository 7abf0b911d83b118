// Stand-in for the host's cloud client library (namespace Resto.Front.Api.CloudApi.Client), which no
// registry serves. It serialises each request to JSON, hands it to the in-process cloud
// (InMemoryCloud.cs) and parses the JSON answer, through the caller's parser where one is given.
using System;
using Newtonsoft.Json;
using Stubs;

namespace Resto.Front.Api.CloudApi.Client
{
    public sealed class CloudApiClient
    {
        /// <summary>
        /// The cloud that every client talks to; the host sets it.
        /// </summary>
        public static InMemoryCloud Cloud { get; set; }

        public TResponse Call<TRequest, TResponse>(string route, TRequest request, CallSettings settings = null, Func<string, TResponse> parser = null)
            where TRequest : class
            where TResponse : class
        {
            var cloud = Cloud ?? throw new InvalidOperationException("No cloud connection.");
            if (cloud.ExchangeDisabled)
                throw new ExchangeDisabledException("Exchange with the cloud is disabled.");

            var answer = cloud.Answer(route, JsonConvert.SerializeObject(request));
            return parser != null ? parser(answer) : JsonConvert.DeserializeObject<TResponse>(answer);
        }

        public TResponse CallWeb<TRequest, TResponse>(string route, TRequest request, CallSettings settings = null, Func<string, TResponse> parser = null)
            where TRequest : class
            where TResponse : class
        {
            return Call(route, request, settings, parser);
        }
    }

    /// <summary>
    /// The in-process cloud answers at once: the settings are taken and not used.
    /// </summary>
    public sealed class CallSettings
    {
        public CallSettings(string correlationId, TimeSpan timeout)
        {
        }
    }

    public sealed class ExchangeDisabledException : Exception
    {
        public ExchangeDisabledException(string message) : base(message) {}
    }
}

namespace Resto.Front.Api.CloudApi.Client.Contracts
{
    public enum CloudApiConnectionStatus
    {
        Alive,
        Inactive
    }
}
