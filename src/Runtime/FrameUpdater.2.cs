using UnityEngine;

namespace PerformanceTweaks.Runtime
{
    internal sealed class FrameUpdater : MonoBehaviour
    {
        private void Update()
        {
            // Rope pausing runs before the shop freezer each frame.
            HiddenRopePauser.Update();
            ShopItemFreezer.Update();
        }
    }
}
