/*
 * Declares the redaction styles, the output formats and the options for one run. The JSON
 * converter attributes make both enums serialize by name, e.g. "Pixelate" rather than 1.
 */
namespace Norrelio.Plugin.ImageProcessors.Backend.Models
{
    public enum RedactionStyle
    {
        GaussianBlur,
        Pixelate,
        SolidColor
    }

    public enum OutputImageFormat
    {
        Jpeg,
        Png,
        Webp
    }
}

namespace Norrelio.Plugin.ImageProcessors.Backend.Models
{
    /// <summary>
    /// One processing run: the input (ImageBytes, else Base64Image, else FilePath), where the
    /// result goes, which passes run and how regions are detected and redacted. Percentages are
    /// 0–100; aspect ratios are width / height.
    /// </summary>
    public class ImageProcessOptions
    {
        /// <summary>
        /// Input path and, when OutputFilePath is blank, also the target the pipeline overwrites
        /// with the redacted result.
        /// </summary>
        public string? FilePath { get; set; }
        public string? OutputFilePath { get; set; }
        /// <summary>
        /// An empty array counts as absent, and loading falls through to Base64Image.
        /// </summary>
        public byte[]? ImageBytes { get; set; }
        public string? Base64Image { get; set; }
        public bool ProcessFaces { get; set; } = true;
        public bool ProcessLicensePlates { get; set; } = true;
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<RedactionStyle>))]
        public RedactionStyle RedactionStyle { get; set; } = RedactionStyle.GaussianBlur;
        public int BlurRadius { get; set; } = 25;
        public int PixelSize { get; set; } = 16;
        public float ConfidenceThreshold { get; set; } = 0.5f;
        public float IoUThreshold { get; set; } = 0.45f;
        public bool MultiScaleInference { get; set; }
        public float PaddingPercent { get; set; } = 10f;
        public float MinBoxAreaPercent { get; set; } = 0f;
        public float MaxBoxAreaPercent { get; set; } = 100f;
        public float MinAspectRatio { get; set; } = 0.1f;
        public float MaxAspectRatio { get; set; } = 10f;
        public bool UseZeroToOneNormalization { get; set; } = true;
        public bool SwapBgr { get; set; }
        public bool EnableLetterboxing { get; set; } = true;
        /// <summary>
        /// Null uses the detectors' defaults; changing it (compared case-insensitively) makes the
        /// pipeline dispose and rebuild both detectors.
        /// </summary>
        public string? CustomModelFolder { get; set; }
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<OutputImageFormat>))]
        public OutputImageFormat OutputFormat { get; set; } = OutputImageFormat.Jpeg;
    }
}
