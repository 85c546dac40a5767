/*
 * Kills any player who enters the spear's trigger and pins their body to a fixed point. The owning
 * client asks the server, which relays the request to every client without any filter. Each client
 * plays the stab sound, the player's own client kills them, and all clients then attach the body
 * once it exists.
 */
using System.Collections;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Tartarus;
public class Block4SpearDetect : NetworkBehaviour
{
    [SerializeField] private AudioSource audioSource;
    [SerializeField] private AudioClip spearStabSound;
    [SerializeField] private Transform grabPosition;

    /// <summary>
    /// Runs once as a player enters, and only on that player's own client, so one request goes
    /// out for each player.
    /// </summary>
    void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("Player") && other.GetComponent<PlayerControllerB>().IsOwner)
        {
            CheckAnimationGrabPlayerServerRpc(new NetworkBehaviourReference(other.GetComponent<PlayerControllerB>()));
        }
    }

    [ServerRpc(RequireOwnership = false)]
    public void CheckAnimationGrabPlayerServerRpc(NetworkBehaviourReference playerRef)
    {
        ConfirmAnimationGrabPlayerClientRpc(playerRef);
    }

    [ClientRpc]
    public void ConfirmAnimationGrabPlayerClientRpc(NetworkBehaviourReference playerRef)
    {
        StartCoroutine(AnimationGrabPlayer(playerRef));
    }

    private IEnumerator AnimationGrabPlayer(NetworkBehaviourReference playerRef)
    {
        playerRef.TryGet(out PlayerControllerB playerDying);
        audioSource.PlayOneShot(spearStabSound);
        yield return new WaitForSeconds(0.05f);
        // KillPlayer runs only on the dying player's client, and the other clients rely on the
        // body it produces.
        if (playerDying.IsOwner)
        {
            playerDying.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown, 0, default, false);
        }
        float startTime = Time.timeSinceLevelLoad;
        // Waits until the body exists or 4 seconds pass, and attaches nothing if the body never
        // appears. The body is never detached here, and players are allowed to take it back.
        yield return new WaitUntil(() => playerDying.deadBody != null || Time.timeSinceLevelLoad - startTime > 4f);
        if (playerDying.deadBody != null)
        {
            playerDying.deadBody.canBeGrabbedBackByPlayers = true;
            playerDying.deadBody.attachedTo = grabPosition;
            playerDying.deadBody.attachedLimb = playerDying.deadBody.bodyParts[6];
            playerDying.deadBody.matchPositionExactly = true;
        }
    }
}
