// Stand-in for the STUWard plug-in (ward protection that other plug-ins ask before an item is used), which can't be
// had here. A plug-in of its own, with only the member the taming orb's layer calls: whether an item may be used at
// a point, answered from the game's wards.
using System.Linq;
using BepInEx;
using UnityEngine;

namespace STUWard
{
    [BepInPlugin("zenritor.STUWard", "STUWard", "1.0.0")]
    public class STUWardPlugin : BaseUnityPlugin { }

    public static class WardAccessApi
    {
        // False where an enabled ward covers the target point and does not permit the player.
        public static bool IsItemUseAllowed(string itemName, long playerId, Vector3 playerPosition, Vector3 targetPosition) =>
            !PrivateArea.m_allAreas.Any(area => area != null && area.IsEnabled() && area.IsInside(targetPosition, 0f) && !area.IsPermitted(playerId));
    }
}
