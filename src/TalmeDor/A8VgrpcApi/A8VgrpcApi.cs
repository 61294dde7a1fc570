/*
 * Declares three Protobuf-mapped enums for call status, detected object kinds and item actions,
 * each member tagged with its proto name.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace A8VgrpcApi {

#region Messages
public enum Status {
  /// <summary>
  /// Error is zero, so an unset status field reads as Error, not Ok.
  /// </summary>
  [pbr::OriginalName("ERROR")] Error = 0,
  [pbr::OriginalName("OK")] Ok = 1,
}

public enum DetectedObjectType {
  /// <summary>
  /// Zero value: an unset type field reads as ObjectDetected.
  /// </summary>
  [pbr::OriginalName("OBJECT_DETECTED")] ObjectDetected = 0,
  [pbr::OriginalName("OBJECT_INTRUDER")] ObjectIntruder = 1,
  [pbr::OriginalName("OBJECT_OLD")] ObjectOld = 2,
  [pbr::OriginalName("OBJECT_FRIENDLY")] ObjectFriendly = 3,
}

public enum ItemActionType {
  /// <summary>
  /// Zero value: an unset action field reads as Add.
  /// </summary>
  [pbr::OriginalName("ADD")] Add = 0,
  [pbr::OriginalName("SET")] Set = 1,
  [pbr::OriginalName("DELETE")] Delete = 2,
}

#endregion Messages
}
#endregion Designer generated code
