/*
 * Runs a creature that roams until it sees a player within 25 units, freezes and turns toward them
 * for 0.7 seconds, then flees toward the node farthest from the closest player it has seen,
 * until that player is over 10 units away more than five seconds after it was picked.
 * DoAIInterval drives the states. On the owning client, Update finishes the farthest-node
 * lookup that Run requests through gettingFarthestNodeFromPlayerAsync and later reads from
 * farthestNodeFromTargetPlayer. On death the owner calls DeathServerRpc, which spawns one
 * networked card and then has every client run the dissolve coroutine.
 */
using BepInEx.Logging;
using GameNetcodeStuff;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.Scripting;

namespace Tartarus
{
    internal partial class WealthHandEnemyAI : EnemyAI
    {
        #region Vanilla
        // We set these in our Asset Bundle, so we can disable warning CS0649:
        // Field 'field' is never assigned to, and will always have its default value 'value'
#pragma warning disable 0649
        [SerializeField]
        private List<GameObject> possibleDrops;           // Holds list of spawnable drops.

        /// <summary>
        /// Spawned instead of a possibleDrops entry when the drop roll in DeathServerRpc succeeds;
        /// its card rarity is then set to 20 instead of the configured reward rarity.
        /// </summary>
        [SerializeField]
        private GameObject worldTarot;                    // Holds world tarot object, so it can be spawned on death.
        
        public ParticleSystem deathParticles;            // Particle system that plays when the enemy dies.
        public float wanderMoveSpeed;                    // Holds the value for the enemy's movement speed while in the wander state.
        public float chaseMoveSpeed;                     // Holds the value for the enemy's movement speed while in the chase state.
#pragma warning restore 0649
        private float timeSinceNewRandPos;               // Holds the time passed since the last random position generation, as a float.
        private float timeSinceAttacking;                // Holds the time passed since the enemy last attacked.
        /// <summary>
        /// Reset when Wander spots a player; Alert switches to Run once this passes 0.7 seconds.
        /// </summary>
        private float timeSinceAlerted;                  // Holds the time passed since the enemy last was in alert state.
        private Vector3 StalkPos;                        // Holds a random position, which is used for the wander state to move between.
        private bool isDeadAnimationDone;                // Holds if the dead animation is done playing, and it's time to destroy the object.
        /// <summary>
        /// Set by the Run state when it has no stored node, and cleared by Update only after the
        /// lookup reports completion, so one lookup can span several frames.
        /// </summary>
        private bool gettingFarthestNodeFromPlayerAsync; // Holds if the method for getting the farthest node from target player has been called this frame.
        /// <summary>
        /// Run reads this and sets it back to null in the same step, so each result steers the
        /// agent once and the next interval must request a fresh lookup.
        /// </summary>
        private Transform farthestNodeFromTargetPlayer;  // Holds the farthest node from the target player. Uses a coroutine to assign so there is no risk of frame drops.
        private float avoidPlayersTimer;                 // Holds the time passed since the enemy last avoided players.
        private float fearTimer;                         // Holds the time passed since the enemy last experienced fear.
        private float timeSinceAlert;                    // Holds the time passed since the last alert, as a float.
        /// <summary>
        /// Replaced only when none is set yet or a newly seen player is nearer to the eye, and
        /// never cleared here; Wander assigns it before leaving for Alert, so Run always has a
        /// player to measure from.
        /// </summary>
        private PlayerControllerB closestSeenPlayer;     // Holds the most recently spotted closest player to the entity.

        // Holds the current behavioral state of the enemy.
        // This is set to public so we can see it in the Unity Editor
        [Header("State")]
        public State stateType = State.Wander;

        // We make our own version of LogDebug that uses DEBUG preprocessor directives.
        // Calls to this method get compiled to nothing in non-debug builds.
        [Conditional("DEBUG")]
        void LogIfDebugBuild(string text)
        {

        }
        #endregion

        #region Overrides
        public override void Start()
        {
            base.Start();

            LogIfDebugBuild("Example Enemy Spawned");

            // We make sure to set this enemy's starting behavior state to Wandering
            creatureAnimator.SetTrigger("startWalk");

            // We set these to 0 and false on start, so they do not need to be set between interactions.
            timeSinceNewRandPos = 0;
            timeSinceAlerted = 0;
            enemyRandom = new System.Random(StartOfRound.Instance.randomMapSeed + thisEnemyIndex);
            isDeadAnimationDone = false;

            // We call StartSearch at the spawn position of the enemy.  This will constantly
            // make the agent check if a given enemy is near.
            StartSearch(transform.position);
        }
        public override void Update()
        {
            base.Update();

            // Once dead the method returns before the farthest-node lookup and the timer updates,
            // so both stop for good.
            if (isEnemyDead)
            {
                // For some weird reason I can't get an RPC to get called from HitEnemy() (works from other methods), so we do this workaround. We just want the enemy to stiffen up.
                if (!isDeadAnimationDone)
                {
                    isDeadAnimationDone = true;
                }
                return;
            }

            // This is the case for owning clients, but we want to host to run this frame as well.
            if (IsOwner && gettingFarthestNodeFromPlayerAsync && closestSeenPlayer != null)
            {
                int minRange = timeSinceAlerted < 0.5f ? 30 : 10;
                // The call repeats each frame until gotFarthestNodeAsync is true; only the owner
                // runs it, and DoAIInterval hands ownership to the closest seen player's client.
                Transform farthestNode = ChooseFarthestNodeFromPosition(closestSeenPlayer.transform.position, true, 0, true, minRange);

                // While the lookup is pending this return also skips the timer updates below for
                // that frame.
                if (!gotFarthestNodeAsync) return;

                farthestNodeFromTargetPlayer = farthestNode;
                // Storing the result and clearing the flag together lets the next Run interval
                // consume exactly this node.
                gettingFarthestNodeFromPlayerAsync = false;
            }

            timeSinceAttacking += Time.deltaTime;
            timeSinceNewRandPos += Time.deltaTime;
            timeSinceAlerted += Time.deltaTime;
            avoidPlayersTimer += Time.deltaTime;
        }

        //  __________________________    . __________
        //  \______   \_   _____/     \   | \______   \
        //   |       _/|    __)/  \ /  \  |  |     ___/
        //   |    |   \|     \/    Y    \ |  |    |
        //   |____|_  /\___  /\____|__  / |__|____|
        //          \/     \/         \/

        // DoAIInterval gets called every [AIIntervalTime] seconds (0.3 by default).
        // Code that happens consistently is recommended to be put in here instead of Update() to reduce lag.
        public override void DoAIInterval()
        {
            base.DoAIInterval();

            if (isEnemyDead || StartOfRound.Instance.allPlayersDead)
                return;
            // Aggro system, I made wandering stuff cuz I didn't like -2 give up immediatly. idk I think im cool
                switch (stateType)
                {
                    default:
                        LogIfDebugBuild("This Behavior State doesn't exist!");
                        break;
                    case State.Wander:
                        // Speed is reapplied from the config each interval because Alert sets it
                        // to 0 and Run to the flee speed.
                        agent.speed = Plugin.WealthHandWanderSpeed.Value;

                        // Returns a player only if one is in line of sight and under 25 units from
                        // this transform.
                        PlayerControllerB potentialPlayer = FoundClosestPlayerInRange(25, 1);
                        if (potentialPlayer != null)
                        {
                            // This is just for avoiding the players if we're just chilling, not 
                            if (closestSeenPlayer == null || (potentialPlayer != closestSeenPlayer && Vector3.Distance(eye.position, potentialPlayer.transform.position) < Vector3.Distance(eye.position, closestSeenPlayer.transform.position)))
                            {
                                // Switch only to a nearer player: with the current one 12 units
                                // from the eye, a player at 8 replaces it but one at 15 does not.
                                closestSeenPlayer = potentialPlayer;

                                avoidPlayersTimer = 0;
                                // Moving ownership to that player's client makes its Update the
                                // one that runs the farthest-node lookup.
                                ChangeOwnershipOfEnemy(closestSeenPlayer.actualClientId);
                            }
                            LogIfDebugBuild("Start Target Player");
                            StopSearch(currentSearch);
                            DoAnimationClientRpc("alert");
                            PlaySoundClientRpc(0);
                            timeSinceAlerted = 0;
                            ChangeStateClientRpc(State.Alert);
                        }
                        break;
                    case State.Alert:
                        agent.speed = 0;
                        if (targetPlayer != null)
                        {
                            // Only the compass yaw is used, so the body turns around the vertical
                            // axis without tilting toward the camera height.
                            turnCompass.LookAt(targetPlayer.gameplayCamera.transform.position);
                            // The blend runs once per interval with the current frame's delta, so
                            // at 0.016 seconds each call closes about 6.4 percent of the remaining
                            // angle.
                            transform.rotation =
                                Quaternion.Lerp(transform.rotation, // The object's current rotation
                                    Quaternion.Euler(new Vector3(0, turnCompass.eulerAngles.y, 0)), // The object's target rotation
                                    4 * Time.deltaTime // How fast should the object turn (The lower the number, the slower the object turns)
                                );
                        }
                        // With the default 0.3 second interval the timer reads about 0.3, 0.6,
                        // then 0.9, so Run starts on the third interval after the alert.
                        if (timeSinceAlerted > 0.7f)
                            // We set our state to be running.
                            ChangeStateClientRpc(State.Run);

                        break;
                    case State.Run:
                        agent.speed = Plugin.WealthHandFleeSpeed.Value;

                    potentialPlayer = FoundClosestPlayerInRange(25, 1);
                    if (potentialPlayer != null)
                    {
                        // This is just for avoiding the players if we're just chilling, not 
                        if (closestSeenPlayer == null || (potentialPlayer != closestSeenPlayer && Vector3.Distance(eye.position, potentialPlayer.transform.position) < Vector3.Distance(eye.position, closestSeenPlayer.transform.position)))
                        {
                            closestSeenPlayer = potentialPlayer;

                            avoidPlayersTimer = 0;
                            ChangeOwnershipOfEnemy(closestSeenPlayer.actualClientId);
                        }
                    }

                    // This will happen next frame, so we only call it once. This works for owners or for host, client node don't matter. 
                    if (farthestNodeFromTargetPlayer == null)
                        {
                            // Asks Update to start the lookup and leaves this interval; the result
                            // is used on a later interval, so a new destination is set at most
                            // every other interval.
                            gettingFarthestNodeFromPlayerAsync = true;
                            break;
                        }

                        // We do this after the above check to change the time-out for the next time this function is called.
                        Transform farthestNode = farthestNodeFromTargetPlayer;
                        // Clearing it here makes the next interval request a new lookup, giving a
                        // cycle of request, consume, request.
                        farthestNodeFromTargetPlayer = null;

                        if (farthestNode != null)
                        {
                            targetNode = farthestNode;
                            SetDestinationToPosition(targetNode.position);
                        }
                        if (avoidPlayersTimer > 5 && Vector3.Distance(eye.position, closestSeenPlayer.transform.position) > 10)
                        {
                            LogIfDebugBuild("Stop Target Player");
                            StartSearch(transform.position);
                            ChangeStateClientRpc(State.Wander);
                            DoAnimationClientRpc("wander");
                        }
                        break;
                }
        }

        private PlayerControllerB FoundClosestPlayerInRange(float range, float senseRange)
        {
            // TargetClosestPlayer leaves its pick in targetPlayer, which the Alert case also uses
            // to turn; the range check measures from this transform, not the eye.
            TargetClosestPlayer(bufferDistance: 1.5f, requireLineOfSight: true);
            if (targetPlayer != null && Vector3.Distance(transform.position, targetPlayer.transform.position) < range)
                return targetPlayer;
            return null;
        }

        // Called from player when hit with a weapon.
        public override void HitEnemy(int force = 1, PlayerControllerB? playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // The base call runs first, and the dead check after it stops a corpse from losing HP
            // or playing the hit sound.
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead)
            {
                return;
            }
            // HP drops on every client that receives the hit, but only the owner acts on it
            // reaching zero.
            enemyHP -= force;
            PlaySoundClientRpc(2);
            if (IsOwner)
            {
                // A ServerRpc can by default only be called by the owner, which is why the death
                // path sits inside the owner check; the server then picks the drop and starts the
                // dissolve everywhere.
                if (enemyHP <= 0 && !isEnemyDead)
                {
                    // Our death sound will be played through creatureVoice when KillEnemy() is called.
                    // KillEnemy() will also attempt to call creatureAnimator.SetTrigger("KillEnemy"),
                    // so we don't need to call a death animation ourselves.
                    DeathServerRpc();
                    // Stopping the search keeps it from moving the agent after death.
                    if (searchCoroutine != null) StopCoroutine(searchCoroutine);
                    // We need to stop our search routine and enemy colliders.
                    KillEnemyOnOwnerClient();
                }
            }
        }

        #endregion

        //  __________________________  
        //  \______   \______   \_____ \ 
        //   |       _/|     ___//     \
        //   |    |   \|    |   /  Y Y  \
        //   |____|_  /|____|   \__|_|__/
        //          \/
        [ServerRpc]
        public void DeathServerRpc()
        {
            // Integer Range excludes its upper bound, so the roll is 1 to 100; a chance of 25
            // succeeds on 25 of the 100 values.
            var roll = UnityEngine.Random.Range(1, 101);
            if (roll <= Plugin.WorldTarotSpawnChance.Value)
            {
                GameObject tarot = Instantiate(worldTarot, turnCompass.transform.position, transform.rotation);
                if (tarot != null)
                {
                    // The object is spawned over the network before its rarity is written;
                    // destroyWithScene false keeps it when the scene unloads.
                    tarot.GetComponent<NetworkObject>().Spawn(destroyWithScene: false);
                    tarot.GetComponent<TarotCard>().tarotRarity = 20;
                }
            }            
            else
            {
                // possibleDrops must not be empty: Range(0, 0) returns 0 and the index would be
                // out of range.
                var rand = UnityEngine.Random.Range(0, possibleDrops.Count);
                GameObject tarot = Instantiate(possibleDrops[rand], turnCompass.transform.position, transform.rotation);
                if (tarot != null)
                {
                    tarot.GetComponent<NetworkObject>().Spawn(destroyWithScene: false);
                    tarot.GetComponent<TarotCard>().tarotRarity = Plugin.WealthHandRewardRarity.Value;
                }
            }

            // Runs after either branch, so clients dissolve the body whatever dropped.
            DeathClientRpc();
        }

        [ClientRpc(Delivery = RpcDelivery.Unreliable)]
        public void DeathClientRpc()
        {
            StartCoroutine(DeathCoroutine());
        }

        /// <summary>
        /// Fades every material of this creature from 0 to 1 on each client.
        /// </summary>
        public IEnumerator DeathCoroutine() // Disintegrate
        {
            creatureVoice.PlayOneShot(audioClips[1]);
            creatureSFX.Stop();
            deathParticles.Play();

            // renderer.materials returns per-renderer material instances, so the dissolve changes
            // only this creature and not the shared assets.
            List<Material> materialList = new List<Material>();
            float duration = 0f;

            foreach (var renderer in skinnedMeshRenderers)
            {
                foreach (var material in renderer.materials)
                {
                    materialList.Add(material);
                }
            }
            while (duration < 1f)
            {
                foreach (var material in materialList)
                {
                    material.SetFloat("_DissolveAmount", duration);
                }
                // Dividing by 3 stretches the fade to about three seconds; at 60 frames per second
                // each step adds about 0.0056, so roughly 180 frames.
                duration += Time.deltaTime / 3;
                yield return null;
            }
            // The loop exits with the last applied value just below 1, so it is set exactly once
            // more.
            foreach(var material in materialList)
            {
                material.SetFloat("_DissolveAmount", 1);
            }
        }

        //  __________________________  
        //  \______   \______   \_____ \ 
        //   |       _/|     ___//     \
        //   |    |   \|    |   /  Y Y  \
        //   |____|_  /|____|   \__|_|__/
        //          \/

        [ClientRpc]
        public void ChangeStateClientRpc(State state)
        {
            stateType = state;
        }

        [ClientRpc(Delivery = RpcDelivery.Unreliable)]
        public void DoAnimationClientRpc(string animationName)
        {
            LogIfDebugBuild($"Animation: {animationName}");
            creatureAnimator.SetTrigger(animationName);
        }

        [ClientRpc(Delivery = RpcDelivery.Unreliable)]
        public void PlaySoundClientRpc(int index)
        {
            creatureVoice.PlayOneShot(audioClips[index]);
        }

        /// <summary>
        /// Clip indices used are 0 on alert, 1 at death and 2 on each hit, so at least three clips
        /// must be set.
        /// </summary>
        public List<AudioClip> audioClips = new List<AudioClip>();
        /// <summary>
        /// Must be assigned: Alert rotates it to find the facing and DeathServerRpc spawns drops at
        /// its position.
        /// </summary>
        public Transform turnCompass = null;
        public Transform attackArea = null;
        private System.Random enemyRandom = null;

        /// <summary>
        /// States move from Wander to Alert to Run; stateType starts at Wander.
        /// </summary>
        public enum State
        {
            Wander,
            Run,
            Alert,
        }
    }
}
