/*
 * System.Text.Json data shapes for Milestone REST and WebSocket messages. REST list results arrive
 * wrapped in an object whose "array" member holds the items. The drawing types nest points in
 * polygons and polygons in motion data. Properties without JsonPropertyName use their C# names
 * unless the serializer options apply a naming policy.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElviZo.Milestone.Models
{
    public sealed class MilestoneRestArrayResponse<T>
    {
        [JsonPropertyName("array")]
        public List<T> Array { get; set; } = new();
    }

    public sealed class MilestoneUserReference
    {
        public string DisplayName { get; set; } = "";
    }

    public sealed class MilestonePolygon
    {
        public bool Closed { get; set; }
        /// <summary>
        /// null! silences nullable warnings; these stay null unless deserialization fills them.
        /// </summary>
        public MilestoneColor Color { get; set; } = null!;
        public MilestoneColor FillColor { get; set; } = null!;
        public List<MilestonePoint> Points { get; set; } = null!;
    }

    public sealed class MilestonePoint
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public sealed class MilestoneMotionData
    {
        public double Speed { get; set; }
        public string SpeedUnit { get; set; } = "";
        public MilestonePolygon Path { get; set; } = null!;
    }

    public sealed class MilestoneVendorData
    {
        public string Name { get; set; } = "";
        public string CustomData { get; set; } = "";
    }

    public sealed class MilestoneWsFilter
    {
        /// <summary>
        /// The lists are nullable, so an unset filter dimension stays null instead of becoming an
        /// empty list.
        /// </summary>
        [JsonPropertyName("resourceTypes")]
        public List<string>? ResourceTypes { get; set; }

        [JsonPropertyName("sourceIds")]
        public List<string>? SourceIds { get; set; }

        [JsonPropertyName("eventTypes")]
        public List<string>? EventTypes { get; set; }

        [JsonPropertyName("modifier")]
        public string Modifier { get; set; } = "include";
    }
}
