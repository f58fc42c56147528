/*
 * Defines the status and analog DTOs that several TM queries share, with short JSON keys. Members
 * marked DefaultValueHandling.Ignore are left out of the JSON when they hold their type's default:
 * a class id of 0, zero flags or a DateTime.MinValue change time. Clients must therefore read a
 * missing key as that default.
 */
using System;
using Belbeno.Oik.Tm.Interfaces;
using Newtonsoft.Json;

namespace Belbeno.Oik.Web.Features.Tm
{
    /// <summary>
    /// A status with its properties and current value, as lists and lookups return it. The tag is
    /// "ch:rtu:point".
    /// </summary>
    public class SharedTmStatusDto
    {
        [JsonProperty("tm")]
        public string TmAddr { get; init; }
        [JsonProperty("n")]
        public string Name { get; init; }
        [JsonProperty("cl", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int ClassId { get; init; }
        [JsonProperty("imp")]
        public int Importance { get; init; }
        /// <summary>
        /// Unlike ClassId, Flags and the times, Status carries no Ignore setting in its attribute,
        /// so a zero status is not dropped the way a zero class id is.
        /// </summary>
        [JsonProperty("s")]
        public int Status { get; init; }
        [JsonProperty("f", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public TmFlags Flags { get; init; }
        [JsonProperty("s2", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public TmS2Flags S2Flags { get; init; }
        [JsonProperty("t", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public DateTime ChangeTime { get; init; }
    }

    /// <summary>
    /// An analog with its properties and current value.
    /// </summary>
    public class SharedTmAnalogDto
    {
        [JsonProperty("tm")]
        public string TmAddr { get; init; }
        [JsonProperty("n")]
        public string Name { get; init; }
        [JsonProperty("cl", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int ClassId { get; init; }
        [JsonProperty("u")]
        public string Unit { get; init; }
        [JsonProperty("pr")]
        public int Precision { get; init; }
        /// <summary>
        /// Value and Precision carry no Ignore setting of their own, so these attributes do not
        /// drop a zero reading.
        /// </summary>
        [JsonProperty("v")]
        public float Value { get; init; }
        [JsonProperty("f", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public TmFlags Flags { get; init; }
        [JsonProperty("t", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public DateTime ChangeTime { get; init; }
    }
}
