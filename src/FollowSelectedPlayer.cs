/*
 * Keeps this object 2 units above the target transform after each frame's movement, and does
 * nothing without a network manager or target.
 */
using UnityEngine;

namespace Tartarus
{
    public class FollowSelectedPlayer : MonoBehaviour
    {
        public Transform targetPlayerTransform;

        private void LateUpdate()
        {
            if (GameNetworkManager.Instance != null && targetPlayerTransform != null)
            {
                transform.position = targetPlayerTransform.position + new Vector3(0, 2, 0);
            }
        }
    }
}
