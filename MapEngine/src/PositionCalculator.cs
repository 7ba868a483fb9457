using UnityEngine;

//A small class to calculate the position of an object based on a PositioningMode.
public static class PositionCalculator {

    /// <summary>
    /// Calculates a position in two dimensions based on PositioningModes.
    /// </summary>
    /// <param name="callingPosition">The position of the object that calls this method.</param>
    /// <param name="xCoord">The x coordinate from which to calculate the x component of the return value.</param>
    /// <param name="xMode">The PositioningMode in the x axis.</param>
    /// <param name="yCoord">The y coordinate from which to calculate the y component of the return value.</param>
    /// <param name="yMode">The PositioningMode in the y axis.</param>
    /// <returns>A position based on the values of <paramref name="xCoord"/> and <paramref name="yCoord"/>.</returns>
    public static Vector2 CalculatePos(Vector2 callingPosition, float xCoord, PositioningMode xMode, float yCoord, PositioningMode yMode) {
        return CalculatePos(callingPosition, new float[] { xCoord, yCoord }, new PositioningMode[] { xMode, yMode });
    }

    /// <summary>
    /// Calculates a position in two dimensions based on PositioningModes.
    /// </summary>
    /// <param name="callingPosition">The position of the object that calls this method.</param>
    /// <param name="coordinates">The x and y coordinates from which to calculate the components of the return value.</param>
    /// <param name="modes">An array of the PositioningModes in the x and y axes.</param>
    /// <returns>A position based on the values of x and y coordinates within <paramref name="coordinates"/>.</returns>
    public static Vector2 CalculatePos(Vector2 callingPosition, float[] coordinates, PositioningMode[] modes) {
        float[] positions = new float[2];
        for (int i = 0; i < 2; i++) {
            // Each axis is resolved on its own, so x and y may use different modes. Both arrays
            // must hold at least two entries.
            switch (modes[i]) {
                case PositioningMode.WorldPosition:
                    positions[i] = coordinates[i];
                    break;
                case PositioningMode.RelativeToObject:
                    positions[i] = (i == 0 ? callingPosition.x : callingPosition.y) + coordinates[i];
                    break;
                case PositioningMode.RelativeToView:
                case PositioningMode.RelativeToOutsideView:
                    // The bounds come from Camera.main, so there must be a main camera when a view
                    // mode is used.
                    Bounds viewBounds = GraphicsHelper.OrthographicBounds(Camera.main);
                    if (modes[i] == PositioningMode.RelativeToView) {
                        if (i == 0) {  
							// A positive value is an offset in from the left/bottom edge; zero or
							// a negative value is an offset from the right/top edge. Example: with
							// view x from -5 to 5, 1 gives -4 and -1 gives 4.
							positions[i] = coordinates[i] > 0 ? viewBounds.min.x + coordinates[i] : viewBounds.max.x + coordinates[i];
                        }
                        else {
							positions[i] = coordinates[i] > 0 ? viewBounds.min.y + coordinates[i] : viewBounds.max.y + coordinates[i];
                        }
                    }
                    else {
                        if (i == 0) {
							// Outside-view offsets go outward: a negative value goes past the min
							// edge and any other value past the max edge. Example: with view x
							// from -5 to 5, -1 gives -6 and 0 gives 5.
							positions[i] = coordinates[i] < 0 ? viewBounds.min.x + coordinates[i] : viewBounds.max.x + coordinates[i];
						}
						else {
							positions[i] = coordinates[i] < 0 ? viewBounds.min.y + coordinates[i] : viewBounds.max.y + coordinates[i];
						}
                    }
                    break;
            }
        }
        return new Vector2(positions[0], positions[1]);
    }
}
