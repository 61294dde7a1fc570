/*
 * Holds one run's outcome in settable properties; Detections starts as an empty list rather than
 * null, while the other reference values start null and the counts and time start at zero.
 */
using System.Collections.Generic;

namespace Norrelio.Plugin.ImageProcessors.Backend.Models
{
    /// <summary>The result of one processing run.</summary>
    public class ProcessingOutput
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public int TotalFacesDetected { get; set; }
        public int TotalPlatesDetected { get; set; }
        public List<DetectionResult> Detections { get; set; } = new();
        public byte[]? ResultImageBytes { get; set; }
        public string? ResultBase64 { get; set; }
        public string? OutputFilePath { get; set; }
        public long ExecutionTimeMs { get; set; }
    }
}
