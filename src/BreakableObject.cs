/*
 * Turns this object into a breakable container that can drop tarot cards. A hit on any client
 * reads that client's current Tartarus floor and sends it to the server. The server picks the
 * floor's drop list, rolls whether anything drops, then rolls again between the world tarot and a
 * random floor drop, and spawns the result as a networked object. It then tells every client to
 * play the break animation and sound, whether or not a card was spawned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using System.Linq;
using LethalLevelLoader;
using Unity.Netcode;
using Random = UnityEngine.Random;

namespace Tartarus
{
    public class BreakableObject : NetworkBehaviour, IHittable
    {
        /// <summary>
        /// One drop list per floor, chosen by currTartarusFloor 0 to 5, so Block1 serves floor 0
        /// and Block6 serves floor 5.
        /// </summary>
        [SerializeField] private List<GameObject> possibleDropsBlock1;
        [SerializeField] private List<GameObject> possibleDropsBlock2;
        [SerializeField] private List<GameObject> possibleDropsBlock3;
        [SerializeField] private List<GameObject> possibleDropsBlock4;
        [SerializeField] private List<GameObject> possibleDropsBlock5;
        [SerializeField] private List<GameObject> possibleDropsBlock6;

        /// <summary>
        /// Prefab spawned instead of a floor drop when the second roll passes; it is given rarity
        /// 20.
        /// </summary>
        [SerializeField] private GameObject worldTarot;

        [Range(0f, 100f), SerializeField] int spawnChance;

        Animator animator;
        AudioSource audioSource;

        [SerializeField] AudioClip breakSound;

        /// <summary>
        /// Caches the Animator and AudioSource on this same GameObject, which OnHitClientRpc uses
        /// on every client.
        /// </summary>
        private void Start()
        {
            animator = GetComponent<Animator>();
            audioSource = GetComponent<AudioSource>();
        }

        /// <summary>
        /// Always reports the hit as handled; force, direction and hitter are ignored, and only the
        /// floor this client sees is sent on.
        /// </summary>
        bool IHittable.Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID = -1)
        {
            int currentTartarusFloor = TartarusInteriorController.Instance.currTartarusFloor;
            OnHitServerRpc(currentTartarusFloor);
            return true;

        }

        /// <summary>
        /// RequireOwnership is off so any client, not just the owner, can break the object.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void OnHitServerRpc(int currBlock)
        {
            List<GameObject> possibleDrops = new List<GameObject>();

            if (currBlock == 0)
            { possibleDrops = possibleDropsBlock1; }
            else if (currBlock == 1)
            { possibleDrops = possibleDropsBlock2; }
            else if (currBlock == 2)
            { possibleDrops = possibleDropsBlock3; }
            else if (currBlock == 3)
            { possibleDrops = possibleDropsBlock4; }
            else if (currBlock == 4)
            { possibleDrops = possibleDropsBlock5; }
            else if (currBlock == 5)
            { possibleDrops = possibleDropsBlock6; }
            

            // Int Range excludes its max, so both rolls give 1 to 100 and are compared against
            // percent config values.
            int randomForTarot = UnityEngine.Random.Range(1, 101);

            // Example: with TarotSpawnChance 30 and WorldTarotSpawnChance 10, a first roll of 25
            // passes and a second roll of 7 spawns the world tarot, so that card comes from about
            // 3 in 100 hits.
            if (randomForTarot <= Plugin.TarotSpawnChance.Value)
            {
                int rarity = UnityEngine.Random.Range(1, 101);
                

                if (rarity <= Plugin.WorldTarotSpawnChance.Value)
                {
                    // Cards appear at the child Light's position, using the container's rotation.
                    GameObject tarotCard = Instantiate(worldTarot, this.GetComponentInChildren<Light>().transform.position, this.transform.rotation);

                    if (tarotCard != null)
                    {
                        // Spawn(false) spawns the card for all clients without destroying it with
                        // the scene; rarity is set only after spawning.
                        tarotCard.GetComponent<NetworkObject>().Spawn(false);
                        tarotCard.GetComponent<TarotCard>().tarotRarity = 20;
                    }

                }

                else
                {
                    int index = UnityEngine.Random.Range(0, possibleDrops.Count);

                    GameObject tarotCard = Instantiate(possibleDrops[index], this.GetComponentInChildren<Light>().transform.position, this.transform.rotation);

                    if (tarotCard != null)
                    {
                        tarotCard.GetComponent<NetworkObject>().Spawn(false);
                        // Floor drops carry the floor index as their rarity.
                        tarotCard.GetComponent<TarotCard>().tarotRarity = currBlock;
                    }
                    
                }

                
            }

            // Runs after the drop logic whether or not either roll passed.
            OnHitClientRpc();
        }

        [ClientRpc]
        void OnHitClientRpc()
        {
            animator.SetTrigger("Break");

            audioSource.PlayOneShot(breakSound);
        }
    }
}
