/*
 * Holds one detection: its kind, a confidence score and an integer box given by X, Y, Width and
 * Height. Every property has a public setter, so values from either constructor can be changed
 * later.
 */
namespace Norrelio.Plugin.ImageProcessors.Backend.Models
{
    public class DetectionResult
    {
        public DetectionType Type { get; set; }
        public float Confidence { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        public DetectionResult() { }

        public DetectionResult(DetectionType type, float confidence, int x, int y, int width, int height)
        {
            Type = type;
            Confidence = confidence;
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
    }
}
