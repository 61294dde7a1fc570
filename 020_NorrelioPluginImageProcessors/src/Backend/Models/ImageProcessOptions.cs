namespace Norrelio.Plugin.ImageProcessors.Backend.Models
{
    /// <summary>
    /// How a detected region is hidden in the output image.
    /// </summary>
    public enum RedactionStyle
    {
        GaussianBlur,
        Pixelate,
        SolidColor
    }

    /// <summary>
    /// Encoding for the result; Jpeg is also the fallback.
    /// </summary>
    public enum OutputImageFormat
    {
        Jpeg,
        Png,
        Webp
    }
}
