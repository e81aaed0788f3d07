using System.Collections.Generic;
using UnityEngine;

namespace Multipla.PortableMap;

/// <summary>
/// Where a map's target is, as far as the rendering is concerned.
/// </summary>
internal enum TargetLocation { Ship, Inside, Outside }

/// <summary>Pure rules of the portable map, kept apart from the code that owns the camera and the scene.</summary>
internal static class PortableMapRules
{
    public const float CameraHeight = 3.636f;

    /// <summary>
    /// A non-player target gets the contour only above this height.
    /// </summary>
    public const float InteriorTopHeight = -80f;

    public const float ContourBelowTarget = 1.5f;

    public static TargetLocation Locate(bool isPlayer, bool inShipRoom, bool insideFactory)
    {
        if (!isPlayer)
        {
            // Non-player targets always count as Inside, so they get the radar's own clip planes.
            return TargetLocation.Inside;
        }
        if (!inShipRoom)
        {
            return insideFactory ? TargetLocation.Inside : TargetLocation.Outside;
        }
        return TargetLocation.Ship;
    }

    public static bool ShowsContour(bool isPlayer, bool insideFactory, float height)
    {
        return isPlayer ? !insideFactory : height > InteriorTopHeight;
    }

    /// <summary>
    /// The next target out of the current one, in the radar list's order, skipping targets that
    /// are not valid. -1 without one to show; from no target, forward lands on the first one and
    /// backward on the last. A target that left the list falls back the same way.
    /// </summary>
    public static int NextTarget(IReadOnlyList<bool> valid, int current, int step)
    {
        var count = valid.Count;
        if (count == 0)
        {
            return -1;
        }
        // The start is one before the first index going forward (-1) and one after the last going
        // backward. For example, with count 4, start 0 and step -1, the first candidate is ((0 -
        // 1) % 4 + 4) % 4 = 3.
        var start = current >= 0 && current < count ? current : step > 0 ? -1 : 0;
        // At most count candidates are tried. With a step of ±1 the current index is tried last,
        // so it is returned when it is the only valid one.
        for (var offset = 1; offset <= count; offset++)
        {
            // floorMod rather than % for a backward step past the first index
            var candidate = ((start + step * offset) % count + count) % count;
            if (valid[candidate])
            {
                return candidate;
            }
        }
        return -1;
    }

    /// <summary>
    /// The Ship planes are fixed whatever the radar uses. Outside widens the radar planes by 18 on
    /// each side.
    /// </summary>
    public static (float Near, float Far) ClipPlanes(TargetLocation location, float baseNear, float baseFar)
    {
        return location switch
        {
            TargetLocation.Ship => (-0.96f, 7.52f),
            TargetLocation.Outside => (baseNear - 18f, baseFar + 18f),
            _ => (baseNear, baseFar),
        };
    }

    /// <summary>Seconds between two renders of the screen; 0 renders every frame.</summary>
    public static float FrameInterval(int framesPerSecond) => framesPerSecond > 0 ? 1f / framesPerSecond : 0f;
}
