/*
 * Holds one timestamped speed sample for a machine, with average, minimum, maximum, opening and
 * closing speeds read from JSON.
 */
using Newtonsoft.Json;
using System;

namespace Pulse.Models
{
    public class MachineSpeed
    {
        [JsonProperty("machine_id")]
        public int MachineID { get; set; }

        [JsonProperty("datetime")]
        public DateTime DateTime { get; set; }

        [JsonProperty("avg_speed")]
        public int AverageSpeed { get; set; }

        [JsonProperty("min_speed")]
        public int MinSpeed { get; set; }

        [JsonProperty("max_speed")]
        public int MaxSpeed { get; set; }

        [JsonProperty("opening_speed")]
        public int OpeningSpeed { get; set; }

        [JsonProperty("closing_speed")]
        public int ClosingSpeed { get; set; }

        /// <summary>
        /// Without a JsonProperty attribute, only a key matching the property name fills it;
        /// otherwise it stays 0.
        /// </summary>
        public int MovingAverage { get; set; }
    }
}
