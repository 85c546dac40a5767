using System.Collections.Generic;
using UnityEngine;

namespace Tartarus
{
    /// <summary>
    /// Keeps currTartarusFloor at the index of the block the local player stands in, from 0 to 5.
    /// It stays unchanged while the player is in none of them.
    /// </summary>
    public class TartarusInteriorController : MonoBehaviour
    {
        public static TartarusInteriorController Instance { get; private set; }

        public int currTartarusFloor = 0;

        // The areas of the six blocks, in block order.
        [SerializeField] private List<BoxCollider> blockAreas = new();

        private void Awake()
        {
            Instance = this;
        }

        private void Update()
        {
            if (GameNetworkManager.Instance == null || GameNetworkManager.Instance.localPlayerController == null)
                return;

            Vector3 playerPosition = GameNetworkManager.Instance.localPlayerController.transform.position;
            for (int i = 0; i < blockAreas.Count; i++)
            {
                if (blockAreas[i].bounds.Contains(playerPosition))
                {
                    currTartarusFloor = i;
                    break;
                }
            }
        }
    }
}
