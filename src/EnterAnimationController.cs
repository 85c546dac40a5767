/*
 * Plays an entry animation and sound on every client once the dungeon has spawned its scrap, until
 * the shared moonEntryPlayCount reaches the configured limit. Start subscribes only when the
 * option is on and the count is still under that limit.
 */
using GameNetcodeStuff;
using LethalLevelLoader;
using Unity.Netcode;
using UnityEngine;

namespace Tartarus
{
    public class EnterAnimationController : NetworkBehaviour
    {
        public Animator animator;

        AudioSource audioSource;

        private void Start()
        {
            audioSource = GetComponent<AudioSource>();

            if (Plugin.TartarusMoonEntryAnimation.Value && (Plugin.moonEntryPlayCount < Plugin.TartarusMoonEntryAnimationPlayCount.Value))
                DungeonManager.GlobalDungeonEvents.onSpawnedScrapObjects.AddListener(PlayAnimation);
        }

        void PlayAnimation()
        {
            // Unsubscribing first lets each instance play at most once; with a limit of 2 the
            // count goes 0, 1, 2, and later instances no longer subscribe.
            DungeonManager.GlobalDungeonEvents.onSpawnedScrapObjects.RemoveListener(PlayAnimation);

            Plugin.moonEntryPlayCount++;

            PlayAnimationServerRpc();
        }

        [ServerRpc]
        void PlayAnimationServerRpc()
        {
            PlayAnimationClientRpc();
        }

        [ClientRpc]
        void PlayAnimationClientRpc()
        {
            animator.SetTrigger("playAnimation");
            audioSource.Play();
        }
    }
}
