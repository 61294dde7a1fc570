/*
 * Kinds of region a detection engine can report.
 */
namespace Norrelio.Plugin.ImageProcessors.Backend.Models
{
    public enum DetectionType
    {
        Face,
        LicensePlate,
        GenericObject
    }
}
