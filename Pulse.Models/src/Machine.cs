/*
 * Carries one machine's state and current job as read from JSON, with each property bound by
 * Newtonsoft.Json to a snake_case key. Status and job fields come in pairs with caption strings,
 * which are kept as received.
 */
using Newtonsoft.Json;
using System;

namespace Pulse.Models
{
    /// <summary>
    /// Only the JSON attributes sit outside IMachine, so code holding an IMachine still sees every
    /// field; the attributes live on this class.
    /// </summary>
    public class Machine : IMachine
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("group")]
        public string Group { get; set; }

        /// <summary>
        /// Speeds are plain ints, so a missing key leaves 0, and a JSON null here makes Newtonsoft
        /// throw.
        /// </summary>
        [JsonProperty("current_speed")]
        public int CurrentSpeed { get; set; }

        [JsonProperty("expected_speed")]
        public int ExpectedSpeed { get; set; }

        [JsonProperty("maximum_speed")]
        public int MaximumSpeed { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("status_caption")]
        public string StatusCaption { get; set; }

        [JsonProperty("status_colour")]
        public string StatusColour { get; set; }

        /// <summary>
        /// The key is_favourite maps to Favourite, so the JSON name and the property name differ.
        /// </summary>
        [JsonProperty("is_favourite")]
        public bool Favourite { get; set; }

        /// <summary>
        /// A missing key leaves DateTime.MinValue.
        /// </summary>
        [JsonProperty("status_last_changed")]
        public DateTime StatusLastChanged { get; set; }

        /// <summary>
        /// HasSpeed is read as its own flag, apart from the speed values above.
        /// </summary>
        [JsonProperty("has_speed")]
        public bool HasSpeed { get; set; }

        /// <summary>
        /// JobId is a string, unlike the integer Id.
        /// </summary>
        [JsonProperty("job_id")]
        public string JobId { get; set; }

        [JsonProperty("job_id_caption")]
        public string JobIdCaption { get; set; }

        [JsonProperty("job_description")]
        public string JobDescription { get; set; }

        [JsonProperty("job_description_caption")]
        public string JobDescriptionCaption { get; set; }

        /// <summary>
        /// Nullable, so a JSON null or missing quantity stays null instead of 0.
        /// </summary>
        [JsonProperty("job_quantity")]
        public int? JobQuantity { get; set; }

        [JsonProperty("job_quantity_caption")]
        public string JobQuantityCaption { get; set; }

        [JsonProperty("job_operator")]
        public string JobOperator { get; set; }

        [JsonProperty("job_operator_caption")]
        public string JobOperatorCaption { get; set; }

        [JsonProperty("job_adjuster")]
        public string JobAdjuster { get; set; }

        [JsonProperty("job_adjuster_caption")]
        public string JobAdjusterCaption { get; set; }
    }
}
