/*
 * Runs a tentacle that starts searching when a player enters its trigger, and grabs one player who
 * stays inside during the search window. Entering the trigger starts Explore, which plays the
 * search animation and sound and opens a kill window. A player still inside then sends a request
 * to the server, which accepts only the first request and tells every client to play the grab.
 * collidedWithPlayer is set on the server and on each client, and it stops any further searches
 * once a grab has happened.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Tartarus;
public class Block2TentacleController : NetworkBehaviour
{
    [SerializeField] private AudioSource audioSource;
    [SerializeField] private AudioClip tentacleAttack;
    [SerializeField] private AudioClip tentacleSearch;
    [SerializeField] private Animator animator;
    [SerializeField] private Transform grabPosition;
    bool exploring = false;
    bool canKill = false;
    public bool collidedWithPlayer = false;

    void Start()
    {

    }

    void Update()
    {
    }

    void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("Player"))
        {
            if (!collidedWithPlayer && !exploring)
            {
                Explore();
            }
        }
    }

    void OnTriggerStay(Collider other)
    {
        // OnTriggerStay fires every physics step, so exploring and canKill are cleared first to
        // make this client send at most one request per search.
        if (canKill)
            if (other.CompareTag("Player"))
            {
                exploring = false;
                canKill = false;
                //Kill player;
                CheckAnimationGrabPlayerServerRpc(new NetworkBehaviourReference(other.GetComponent<PlayerControllerB>()));
            }
    }

    public void Explore()
    {
        exploring = true;
        StartCoroutine(Ext.WaitAndDo(() =>
        {
            StartCoroutine(Ext.WaitAndDo(() =>
            {
                animator.SetTrigger("Explore");
                audioSource.PlayOneShot(tentacleSearch);
            }, 0.5f, () =>
            {
                // The kill window opens when the inner 0.5 s wait ends and closes when the outer 4
                // s wait ends.
                canKill = true;
            }));
        }, 4f, () =>
        {
            // Clears exploring and canKill when the outer wait ends, so a later trigger entry
            // starts a new search with its warning.
            exploring = false;
            canKill = false;
        }));
    }

    [ServerRpc(RequireOwnership = false)]
    public void CheckAnimationGrabPlayerServerRpc(NetworkBehaviourReference playerRef)
    {
        // Several clients can send requests for the same search, but only the first is confirmed
        // and the later ones are dropped.
        if (!collidedWithPlayer)
        {
            collidedWithPlayer = true;
            ConfirmAnimationGrabPlayerClientRpc(playerRef);
        }
    }

    [ClientRpc]
    public void ConfirmAnimationGrabPlayerClientRpc(NetworkBehaviourReference playerRef)
    {
        collidedWithPlayer = true;
        StartCoroutine(AnimationGrabPlayer(playerRef));
    }

    private System.Collections.IEnumerator AnimationGrabPlayer(NetworkBehaviourReference playerRef)
    {
        playerRef.TryGet(out PlayerControllerB playerDying);
        animator.SetBool("grabbingPlayer", true);
        audioSource.PlayOneShot(tentacleAttack);
        // The attach point is moved to where the player stands before the kill, so the body is
        // held at that spot.
        grabPosition.position = playerDying.transform.position;
        yield return new WaitForSeconds(0.05f);
        // Only the dying player's own client calls KillPlayer, and every client then waits up to 4
        // seconds for the body it spawns.
        if (playerDying.IsOwner)
        {
            playerDying.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown, 0, default, false);
        }
        float startTime = Time.timeSinceLevelLoad;
        yield return new WaitUntil(() => playerDying.deadBody != null || Time.timeSinceLevelLoad - startTime > 4f);
        if (playerDying.deadBody != null)
        {
            playerDying.deadBody.attachedTo = grabPosition;
            playerDying.deadBody.attachedLimb = playerDying.deadBody.bodyParts[6];
            playerDying.deadBody.matchPositionExactly = true;
        }
        else
        {
            Debug.Log("Player body was not spawned in time for animation.");
        }
        animator.SetBool("grabbingPlayer", false);
        // The body stays attached for 5 seconds after the grab flag is cleared, then it is
        // detached and deactivated.
        yield return new WaitForSeconds(5f);
        if (playerDying.deadBody != null)
        {
            playerDying.deadBody.attachedTo = null;
            playerDying.deadBody.attachedLimb = null;
            playerDying.deadBody.matchPositionExactly = false;
            playerDying.deadBody.gameObject.SetActive(false);
        }
    }
}
