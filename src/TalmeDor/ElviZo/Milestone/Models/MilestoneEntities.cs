using System;
using System.Collections.Generic;

namespace ElviZo.Milestone.Models
{
    // The gateway's resources and requests. Property names stay PascalCase: the adapter serializes
    // them with default options, and the REST answers are read case-insensitively.

    /// <summary>A polygon's line or fill colour (MilestonePolygon).</summary>
    public sealed class MilestoneColor
    {
        public int A { get; set; }
        public int R { get; set; }
        public int G { get; set; }
        public int B { get; set; }
    }

    public sealed class MilestoneCamera
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public bool IsEnabled { get; set; }
        public string ConnectionState { get; set; } = "";
        public string Description { get; set; } = "";
    }

    public sealed class MilestoneAlarm
    {
        public string Id { get; set; } = "";
        public int LocalId { get; set; }
        public string Source { get; set; } = "";
        public DateTime Time { get; set; }
        public DateTime LastUpdatedTime { get; set; }
        public string Name { get; set; } = "";
        public string Message { get; set; } = "";
        public string Tag { get; set; } = "";
        public string LegacyType { get; set; } = "";
        public string CameraId { get; set; } = "";
    }

    public sealed class MilestoneEventType
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string GeneratorType { get; set; } = "";
    }

    public sealed class MilestoneAlarmPriority
    {
        public string Id { get; set; } = "";
        public int Level { get; set; }
        public string Name { get; set; } = "";
    }

    public sealed class MilestoneAlarmState
    {
        public string Id { get; set; } = "";
        public int Level { get; set; }
        public string Name { get; set; } = "";
    }

    public sealed class MilestoneAlarmCategory
    {
        public string Id { get; set; } = "";
        public int Level { get; set; }
        public string Name { get; set; } = "";
    }

    /// <summary>An event pushed over the WebSocket (or a state answered by getState).</summary>
    public sealed class MilestoneEvent
    {
        public string Id { get; set; } = "";
        public string Type { get; set; } = "";
        public string SourceId { get; set; } = "";
        public string SourceName { get; set; } = "";
        public DateTime Timestamp { get; set; }
        public string? Message { get; set; }
        public IDictionary<string, string>? Metadata { get; set; }
    }

    public sealed class MilestoneAlarmTriggerRequest
    {
        public string Name { get; set; } = "";
        public string Message { get; set; } = "";
        /// <summary>A camera id, bare or as "cameras/{id}".</summary>
        public string Source { get; set; } = "";
        /// <summary>The rule integration's other name for Source.</summary>
        public string EventSourceGuid { get => Source; set => Source = value; }
        public DateTime Time { get; set; } = DateTime.UtcNow;
        public string Priority { get; set; } = "";
        public string Category { get; set; } = "";
        public string State { get; set; } = "";
        public string Tag { get; set; } = "";
    }

    public sealed class MilestoneEventTriggerRequest
    {
        /// <summary>The event type id.</summary>
        public string Type { get; set; } = "";
        /// <summary>The rule integration's other name for Type.</summary>
        public string EventGuid { get => Type; set => Type = value; }
        /// <summary>A camera id, bare or as "cameras/{id}".</summary>
        public string Source { get; set; } = "";
        /// <summary>The rule integration's other name for Source.</summary>
        public string EventSourceGuid { get => Source; set => Source = value; }
        public string Datatype { get; set; } = "";
        public string Tag { get; set; } = "";
    }
}
