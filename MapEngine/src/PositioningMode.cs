/// <summary>
/// How PositionCalculator reads one coordinate: as a world position, as an offset from the calling
/// object, or as an offset from an edge of the camera view, inward or outward. Saved by name in
/// level scripts.
/// </summary>
public enum PositioningMode {
    WorldPosition,
    RelativeToObject,
    RelativeToView,
    RelativeToOutsideView
}
