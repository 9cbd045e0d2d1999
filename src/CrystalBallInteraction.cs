using UnityEngine;

namespace GtaLaunchOracle
{
    /// <summary>What the game calls when a player looks at the oracle and presses E on it.</summary>
    public sealed class CrystalBallInteraction : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverName()
        {
            return GtaLaunchOraclePlugin.ModName;
        }

        public string GetHoverText()
        {
            return GetHoverName() + "\n[<color=yellow><b>E</b></color>] Release countdown";
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // The game calls this every frame while E is held; only the press starts the countdown,
            // so holding E does not restart the sound and the fade.
            if (hold || GtaLaunchOraclePlugin.Instance == null) return false;
            GtaLaunchOraclePlugin.Instance.Announce();
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
