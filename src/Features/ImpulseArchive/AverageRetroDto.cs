/*
 * Carries one averaged sample, with its minimum, maximum and time, under one-letter JSON keys.
 */
using System;
using Newtonsoft.Json;

namespace Belbeno.Oik.Web.Features.ImpulseArchive
{
    public class AverageRetroDto
    {
        [JsonProperty("v")]
        public float AvgValue { get; init; }
        [JsonProperty("i")]
        public float MinValue { get; init; }
        [JsonProperty("a")]
        public float MaxValue { get; init; }
        [JsonProperty("t")]
        public DateTime? Time { get; init; }

        /// <summary>
        /// DefaultValueHandling.Ignore omits isU when it is false, so only unreliable samples carry
        /// it.
        /// </summary>
        [JsonProperty("isU", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool IsUnreliable { get; init; } 
    }
}
