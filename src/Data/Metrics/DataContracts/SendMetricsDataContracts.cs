/*
 * Defines the request and response shapes for sending daily click metrics. The request copies
 * stored metrics into its own nested type, whose property is named User_id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;

namespace Resto.Front.Api.LogisticsConnectorPlugin.Data.Metrics.DataContracts
{
    internal class SendMetricsRequest
    {
        [DataMember(IsRequired = true)]
        public string Date { get; }
        [DataMember(IsRequired = true)]
        public int CrmId { get; }
        
        [DataMember(IsRequired = true)]
        public List<UserData> Data { get; }

        public SendMetricsRequest(DateTime date, int crmId, IEnumerable<Data.Metrics.UserData> data)
        {
            // Formats the date with invariant culture as a four-digit year, two-digit month and
            // two-digit day, independent of the machine's regional settings.
            Date = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            CrmId = crmId;
            // Copies only the user id and click count of each entry into a new list.
            Data = data.Select(d => new UserData(d.UserId, d.Clicks)).ToList();
        }
        
        internal class UserData
        {
            [DataMember(IsRequired = true)]
            public Guid User_id { get; set; }
            [DataMember(IsRequired = true)]
            public int Clicks { get; set; }

            public UserData(Guid user_id, int clicks)
            {
                User_id = user_id;
                Clicks = clicks;
            }
        }
    }
    
    [DataContract]
    internal class SendMetricsResponse
    {
        [DataMember(IsRequired = true)]
        public bool Success { get; }
        
        /// <summary>
        /// Left out of the serialized form when null.
        /// </summary>
        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        public string ErrorMessage { get; }
        
        public SendMetricsResponse(bool success, string errorMessage)
        {
            Success = success;
            ErrorMessage = errorMessage;
        }
    }
}
