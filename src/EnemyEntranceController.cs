/*
 * Periodically moves enemies between two linked points, warping an enemy near one collider to the
 * other. Only the server runs the timer: once checkTeleportInterval seconds have built up, it
 * rolls for each spawned enemy against EnemyEntranceTeleportUseChance and sends each winning index
 * to every client. Each client then warps that enemy if it stands within 7 units of either point
 * and points its path at the arrival point.
 */
using GameNetcodeStuff;
using LethalLevelLoader;
using Unity.Netcode;
using UnityEngine;

namespace Tartarus
{
    public class EnemyEntranceController : NetworkBehaviour
    {
        public BoxCollider entranceCollider;
        public BoxCollider exitCollider;

        /// <summary>
        /// Seconds built up since the last check; only advanced on the server.
        /// </summary>
        private float currCheckTime = 0;
        public float checkTeleportInterval = 1;

        private void Start()
        {
            // With the option off, the object is disabled, so Update and every check stop.
            if (!Plugin.EnemyEntranceTeleport.Value)
                this.gameObject.SetActive(false);
        }

        private void Update()
        {
            if (IsServer)
                CheckForEnemiesServerRpc();
        }

        [ServerRpc]
        public void CheckForEnemiesServerRpc()
        {
            currCheckTime += Time.deltaTime;

            // With the default interval of 1, about one check per second; any time past the
            // interval is dropped on reset.
            if (currCheckTime > checkTeleportInterval)
            {
                currCheckTime = 0;

                for(int i = 0; i < RoundManager.Instance.SpawnedEnemies.Count; i++)
                {
                    // Range(1, 101) yields 1 to 100 and is rolled separately for each spawned
                    // enemy.
                    int random = Random.Range(1, 101);

                    if (random <= Plugin.EnemyEntranceTeleportUseChance.Value)
                    {
                        CheckForEnemiesClientRpc(i);
                    }
                }
            }
        }

        [ClientRpc]
        public void CheckForEnemiesClientRpc(int i)
        {
            // The index is the server's position in SpawnedEnemies but is read from this client's
            // own list. The entrance is tested first, so an enemy within 7 units of both points
            // goes to the exit.
            if (Vector3.Distance(RoundManager.Instance.SpawnedEnemies[i].transform.position, entranceCollider.transform.position) < 7)
            {
                RoundManager.Instance.SpawnedEnemies[i].agent.Warp(exitCollider.transform.position);
                RoundManager.Instance.SpawnedEnemies[i].SetDestinationToPosition(exitCollider.transform.position, false);
                RoundManager.Instance.SpawnedEnemies[i].agent.SetDestination(exitCollider.transform.position);
            }

            else if (Vector3.Distance(RoundManager.Instance.SpawnedEnemies[i].transform.position, exitCollider.transform.position) < 7)
            {
                RoundManager.Instance.SpawnedEnemies[i].agent.Warp(entranceCollider.transform.position);
                RoundManager.Instance.SpawnedEnemies[i].SetDestinationToPosition(entranceCollider.transform.position, false);
                RoundManager.Instance.SpawnedEnemies[i].agent.SetDestination(entranceCollider.transform.position);
            }
        }
    }
    
}
