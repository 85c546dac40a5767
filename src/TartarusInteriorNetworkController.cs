/*
 * Puts one scrap item at each chest: any peer may call the server RPC, the server's first call
 * instantiates and network-spawns an item from possibleChestScrap at each chest transform, and a
 * client RPC then sets that item's value on every client and adds it to the level's scrap total.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace Tartarus
{
    /// <summary>
    /// Fills the interior's scrap chests once the ship has landed: one random scrap item in each
    /// chest, once per level however many peers ask.
    /// </summary>
    public class TartarusInteriorNetworkController : NetworkBehaviour
    {
        public static TartarusInteriorNetworkController Instance { get; private set; }

        [SerializeField] private List<Transform> scrapChestPositions = new();
        [SerializeField] private List<GameObject> possibleChestScrap = new();
        [SerializeField] private int minScrapValue = 40;
        [SerializeField] private int maxScrapValue = 120;

        /// <summary>
        /// Set on the first call, so repeat requests from other peers add no second round of items.
        /// </summary>
        bool chestsFilled = false;

        private void Awake()
        {
            Instance = this;
        }

        [ServerRpc(RequireOwnership = false)]
        public void SetScrapToChestsServerRpc()
        {
            if (chestsFilled)
                return;
            chestsFilled = true;

            foreach (Transform chestPosition in scrapChestPositions)
            {
                GameObject scrap = Instantiate(MathExt.Choose(possibleChestScrap), chestPosition.position, chestPosition.rotation);
                scrap.GetComponent<NetworkObject>().Spawn();
                // Integer Random.Range excludes its max, so the +1 makes the range inclusive: the
                // defaults 40 and 120 give a value from 40 to 120.
                SpawnItemClientRpc(Random.Range(minScrapValue, maxScrapValue + 1), scrap);
            }
        }

        [ClientRpc]
        public void SpawnItemClientRpc(int scrapValueSpawned, NetworkObjectReference objectSpawned)
        {
            objectSpawned.TryGet(out NetworkObject spawnedObject);
            spawnedObject.GetComponent<GrabbableObject>().SetScrapValue(scrapValueSpawned);
            RoundManager.Instance.totalScrapValueInLevel += scrapValueSpawned;
        }
    }
}
