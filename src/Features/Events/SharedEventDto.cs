/*
 * Holds the event fields shared by the latest and archive responses under short JSON keys.
 * AutoMapper fills them from TmEvent by matching property names.
 */
using System;
using Newtonsoft.Json;

namespace Belbeno.Oik.Web.Features.Events
{
    public class SharedEventDto
    {
        [JsonProperty("imp")]
        public int Importance { get; init; }
        
        /// <summary>
        /// Nullable, so an event may carry no time.
        /// </summary>
        [JsonProperty("t")]
        public DateTime? Time { get; init; }
        
        [JsonProperty("n")]
        public string Text { get; init; }
        
        [JsonProperty("st")]
        public string StateString { get; init; }
        
        [JsonProperty("typ")]
        public string TypeString { get; init; }

        [JsonProperty("u")]
        public string Username { get; init; }

        [JsonProperty("tm")]
        public string TmAddrString { get; init; }
    }
}
