/*
 * Declares the protobuf enums of the vision gRPC API. Each member keeps its wire name in
 * OriginalName, while ToString returns the C# name. The lidar adapter logs in as ClientType.Full,
 * requests CustomStreamType.DetectedObject, and writes AIDetectedClass names into its JSON values.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace A8VgrpcApi {

#region Enums
/// <summary>
/// Enums
/// </summary>
public enum AIDetectedClass {
  [pbr::OriginalName("UNKNOWN")] Unknown = 0,
  [pbr::OriginalName("HUMAN")] Human = 1,
  [pbr::OriginalName("CAR")] Car = 2,
  [pbr::OriginalName("DRONE")] Drone = 3,
  [pbr::OriginalName("ANIMAL")] Animal = 4,
  [pbr::OriginalName("NOISE")] Noise = 5,
}

public enum ClientType {
  [pbr::OriginalName("CLIENT_TYPE_FULL")] Full = 0,
  [pbr::OriginalName("CLIENT_TYPE_LITE")] Lite = 1,
}

/// <summary>
/// Enums enables additional child message streaming events at request.
/// CUSTOM_STREAM_TYPE_DETECTED_OBJECT - DetectedObjectsStream streams message at vision::DetectedObjectsStream format.
/// </summary>
public enum CustomStreamType {
  /// <summary>
  /// Zero is the value a CustomStreamRequest carries when Type is never set.
  /// </summary>
  [pbr::OriginalName("CUSTOM_STREAM_TYPE_UNSPECIFIED")] Unspecified = 0,
  [pbr::OriginalName("CUSTOM_STREAM_TYPE_DETECTED_OBJECT")] DetectedObject = 1,
}

#endregion

}

#endregion Designer generated code
