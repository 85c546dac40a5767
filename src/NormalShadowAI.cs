/*
 * Drives a shadow enemy through four states: it follows a search route, pauses when a player comes
 * within range, chases the nearest player and swings at them when close. DoAIInterval sets the
 * agent's speeds and picks transitions from stateType, while Update only advances the timers those
 * checks read and turns the body toward the target. Sounds, animation triggers and the hit check
 * go to clients as RPCs, each passing an audioClips index. A fatal hit on the owner spawns a
 * random drop on the server, and then every client plays the dissolve.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Tartarus
{
    internal partial class NormalShadowAI : EnemyAI
    {
        /// <summary>
        /// One prefab is picked at random on death, so the list must not be empty.
        /// </summary>
        [SerializeField] private List<GameObject> possibleDrops;
        /// <summary>
        /// Indexed by the callers: 0 alert, 1 swing, 2 hurt, 3 death, 4 hit landed, 5 wander loop,
        /// 6 chase theme, so it needs at least seven clips.
        /// </summary>
        public List<AudioClip> audioClips = new List<AudioClip>();
        public Transform turnCompass = null;
        public Transform attackArea = null;
        /// <summary>
        /// Seeded in Start from the map seed plus this enemy's index, so each enemy gets the same
        /// sequence on a given map.
        /// </summary>
        private System.Random enemyRandom = null!;
        public ParticleSystem deathParticles;
        public float wanderMoveSpeed;
        public float chaseMoveSpeed;
        private float timeSinceNewRandPos;
        private float timeSinceAttacking;
        private float timeSinceAlerted;
        private Vector3 StalkPos;
        private bool isDeadAnimationDone;
        private Coroutine swingAttackCoroutine;
        [Header("State")]
        public State stateType;

        /// <summary>
        /// Calls are compiled away outside DEBUG builds, and the body is empty anyway.
        /// </summary>
        [Conditional("DEBUG")]
        private void LogIfDebugBuild(string text)
        {
        }
        
        public override void Start()
        {
            base.Start();
            LogIfDebugBuild("Example Enemy Spawned");
            creatureAnimator.SetTrigger("startWalk");
            timeSinceNewRandPos = 0f;
            timeSinceAlerted = 0f;
            // Start seeds the generator and starts the first search from the spawn point, so the
            // enemy begins in Wander.
            enemyRandom = new System.Random(StartOfRound.Instance.randomMapSeed + thisEnemyIndex);
            isDeadAnimationDone = false;
            StartSearch(transform.position);
        }

        public override void Update()
        {
            base.Update();
            if (isEnemyDead)
            {
                // For some reason this enemy likes to scream in its death animation emptying its lungs. This is to fix that.
                if (!isDeadAnimationDone)
                {
                    LogIfDebugBuild("Stopping enemy voice with janky code."); 
                    // Once this flag is set, the enemy only returns early on every later frame.
                    isDeadAnimationDone = true; // Set this first to make sure this part of the code doesn't run again, so StopSFX isn't called twice
                    
                    // Stop both sfx and voice that are currently playing
                    StopSfxClientRpc();
                    // Index 3 is the same death clip that DeathCoroutine plays.
                    PlaySoundClientRpc(3);
                }
                return;
            }
            // These timers count up every frame, and DoAIInterval and ChasingPlayer compare them
            // against one-second thresholds.
            timeSinceAttacking += Time.deltaTime;
            timeSinceNewRandPos += Time.deltaTime;
            timeSinceAlerted += Time.deltaTime;

            if (targetPlayer != null && stateType is State.Chase or State.Attack)
            {
                // Rotate this transform towards the player to face them.
                turnCompass.LookAt(targetPlayer.gameplayCamera.transform.position);
                // Only yaw is kept, and a 4 × deltaTime lerp factor eases the turn over several
                // frames rather than snapping.
                transform.rotation = Quaternion.Lerp(transform.rotation, Quaternion.Euler(new Vector3(0f, turnCompass.eulerAngles.y, 0f)), 4f * Time.deltaTime);
            }
        }

        public override void DoAIInterval()
        {
            base.DoAIInterval();
            if (isEnemyDead || StartOfRound.Instance.allPlayersDead)
            {
                return;
            }
            switch (stateType)
            {
                // Wandering around for set distance until enemy finds player
                case State.Wander:
                    // Each state sets its own agent speed and turn rate on every interval, so
                    // entering a state needs no separate setup.
                    agent.angularSpeed = 50;
                    agent.speed = Plugin.ShadowWanderSpeed.Value;
                    
                    // Check for players nearby
                    if (FoundClosestPlayerInRange(25f, 1f))
                    {
                        LogIfDebugBuild("Start Target Player");
                        StopSearch(currentSearch);
                        DoAnimationClientRpc("alert");
                        PlaySoundClientRpc(0);
                        ChangeSfxClipClientRpc(6); // Play chase theme music
                        timeSinceAlerted = 0f; // Reset the "Time Since Alerted" so the ChangeStateClientRpc
                        ChangeStateClientRpc(State.Alert);
                    }
                    break;
                
                case State.Alert:
                    // Speed and turning are zeroed so the alert pose plays in place; after one
                    // second since the reset in Wander, the enemy moves on to Chase.
                    agent.angularSpeed = 0;
                    agent.speed = 0;
                    if (timeSinceAlerted > 1f) ChangeStateClientRpc(State.Chase);
                    break;
                
                case State.Chase:
                    agent.angularSpeed = 50;
                    agent.speed = Plugin.ShadowChaseSpeed.Value;
                    // The chase stops when no player is found, when the nearest one is over 25
                    // units away and the sight check fails, when they are over 50 units away, or
                    // when they are in the ship room. For example, a player 30 units away and in
                    // sight is still chased, the same player hidden is dropped, and at 55 units
                    // they are dropped whether seen or not.
                    if (!(TargetClosestPlayerInAnyCase() && 
                          (!(Vector3.Distance(transform.position, targetPlayer.transform.position) > 25) ||
                           CheckLineOfSightForPosition(targetPlayer.transform.position, 45, 60)) && 
                          !(Vector3.Distance(transform.position, targetPlayer.transform.position) > 50)) ||
                        targetPlayer.isInHangarShipRoom)
                    {
                        LogIfDebugBuild("Stop Target Player");
                        // The search restarts from where the enemy stands now, not from where it
                        // spawned.
                        StartSearch(transform.position);
                        ChangeStateClientRpc(State.Wander);
                        ChangeSfxClipClientRpc(5);
                        DoAnimationClientRpc("wander");
                        break;
                    }
                    ChasingPlayer();
                    break;

                case State.Attack:
                    // Near-zero movement keeps the enemy almost rooted while SwingAttack runs.
                    agent.angularSpeed = 5;
                    agent.speed = 1f;
                    // For now, the attacking is dealt in SwingAttack()
                    break;
                
                default:
                    LogIfDebugBuild("This Behavior State doesn't exist!");
                    break;
            }
        }
        public enum State
        {
            Wander,
            Attack,
            Chase,
            Alert
        }
        
        /// <summary>
        /// Unreliable delivery means a client may miss this call. It stops creatureVoice, not
        /// creatureSFX.
        /// </summary>
        [ClientRpc(Delivery = RpcDelivery.Unreliable)]
        public void StopSfxClientRpc()
        {
            creatureVoice.Stop();
        }
        
        [ClientRpc(Delivery = RpcDelivery.Unreliable)]
        public void ChangeSfxClipClientRpc(int clipNum)
        {
            // Replaces and restarts the creatureSFX clip: DoAIInterval passes 6 on alert and 5
            // when the chase is given up.
            creatureSFX.clip = audioClips[clipNum];
            creatureSFX.Play();
        }

        private bool FoundClosestPlayerInRange(float range, float senseRange)
        {
            // The base targeting sets targetPlayer, and only the distance cutoff is applied here.
            TargetClosestPlayer(1.5f, true);
            return targetPlayer != null && Vector3.Distance(transform.position, targetPlayer.transform.position) < range;
        }

        private bool TargetClosestPlayerInAnyCase()
        {
            // Scans every connected slot plus one and keeps the closest, with no other filter.
            // Starting at 2000 means a player 2000 or more units away is never chosen.
            mostOptimalDistance = 2000f;
            targetPlayer = null;
            for (var i = 0; i < StartOfRound.Instance.connectedPlayersAmount + 1; i++)
            {
                tempDist = Vector3.Distance(transform.position, StartOfRound.Instance.allPlayerScripts[i].transform.position);
                if (!(tempDist < mostOptimalDistance)) continue;
                mostOptimalDistance = tempDist;
                targetPlayer = StartOfRound.Instance.allPlayerScripts[i];
            }
            return targetPlayer != null;
        }

        void ChasingPlayer()
        {
            if (targetPlayer == null || IsOwner is false) return;

            // enemyRandom.Next(0, 1) always returns 0, so the swing starts only when the last one
            // began over a second ago and the player is within 4 units.
            if (enemyRandom.Next(0, 1) == 0 && timeSinceAttacking > 1f && (Vector3.Distance(transform.position, targetPlayer.transform.position) < 4))
            {
                swingAttackCoroutine = StartCoroutine(SwingAttack());
            }
            else
            {
                // The point is 2 units back along the enemy's own forward from the player. Facing
                // +z with the player at (0,0,10), it gives (0,0,8).
                StalkPos = targetPlayer.transform.position - transform.forward * 2f;
            }
            // During a swing StalkPos is not updated, so the agent keeps heading for the last
            // stalk point.
            SetDestinationToPosition(StalkPos);
        }

        IEnumerator SwingAttack()
        {
            // The timer is reset at once so that ChasingPlayer cannot start a second swing during
            // the 0.8 seconds this one takes.
            timeSinceAttacking = 0f;
            ChangeStateClientRpc(State.Attack);
            PlaySoundClientRpc(1);
            yield return new WaitForSeconds(0.5f);

            if (isEnemyDead)
            {
                yield break;
            }
            DoAnimationClientRpc("startAttack");
            yield return new WaitForSeconds(0.3f);
            SwingAttackHitServerRpc();
            
            // The enemy goes back to Chase only if the state is still Attack, so a state set
            // elsewhere during the swing is not overwritten.
            if (stateType != State.Attack)
            {
                yield break;
            }
            ChangeStateClientRpc(State.Chase);
        }
        
        public override void OnCollideWithPlayer(Collider other)
        {
        }
        
        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead)
            {
                return;
            }
            // With 3 HP, a force-1 hit leaves 2 and plays the damage reaction, while a hit that
            // brings HP to 0 or less takes the death path.
            enemyHP -= force;
            PlaySoundClientRpc(2);
            // Only the owner decides between death and the damage reaction, so these follow-ups
            // run once rather than on every client.
            if (IsOwner)
            {
                if (enemyHP <= 0 && !isEnemyDead)
                {
                    DeathServerRpc();
                    // Don't run this on clients as KillEnemyOnOwnerClient() handles it
                    if (swingAttackCoroutine != null) StopCoroutine(swingAttackCoroutine);
                    if (searchCoroutine != null) StopCoroutine(searchCoroutine);
                    KillEnemyOnOwnerClient();
                }
                else
                {
                    // TakeDamage() handles DoAnimationClientRpc
                    StartCoroutine(TakeDamage());
                }
            }
        }

        public override void KillEnemy(bool destroy = false)
        {
            Plugin.Log.LogError("HAAH FUCK YOU!!");
            base.KillEnemy(destroy);
        }
        
        [ServerRpc]
        public void DeathServerRpc()
        {
            // The int overload of Random.Range excludes its upper bound, so every index from 0 to
            // Count - 1 is equally likely.
            int index = UnityEngine.Random.Range(0, possibleDrops.Count);
            // The drop appears at turnCompass's position, facing the way the enemy faces.
            GameObject tarot = Instantiate(possibleDrops[index], turnCompass.transform.position, transform.rotation);
            if (tarot is not null)
            {
                tarot.GetComponent<NetworkObject>().Spawn();
                tarot.GetComponent<TarotCard>().tarotRarity = 4;
            }
            // Runs after the drop is spawned and starts the dissolve on every client.
            DeathClientRpc();
        }

        [ClientRpc(Delivery = RpcDelivery.Unreliable)]
        public void DeathClientRpc()
        {
            StartCoroutine(DeathCoroutine());
        }

        public IEnumerator DeathCoroutine()
        {
            creatureVoice.PlayOneShot(audioClips[3]);
            creatureSFX.Stop();
            deathParticles.Play();
            var materialList = new List<Material>();
            var duration = 0f;
           
            // Every material on every skinned renderer is collected so that the whole body fades
            // together.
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
                // Dividing by 3 stretches the fade over about three seconds, or roughly 180 frames
                // at 60 fps.
                duration += Time.deltaTime / 3f;
                yield return null;
            }
            foreach (var material in materialList)
            {
                // The loop exits with a last value just below 1, so this pins the dissolve fully
                // on.
                material.SetFloat("_DissolveAmount", 1f);
            }
        }

        IEnumerator TakeDamage()
        {
            DoAnimationClientRpc("takeDamage");
            // The follow-up trigger is chosen one second later from the base class's
            // currentBehaviourStateIndex.
            yield return new WaitForSeconds(1f);
            // currentBehaviorState 0 = Wander
            if (currentBehaviourStateIndex == 0) DoAnimationClientRpc("stopChase"); else DoAnimationClientRpc("alert");
        }

        [ClientRpc]
        public void ChangeStateClientRpc(State state)
        {
            stateType = state;
            // TakeDamage reads the base class's index, where 0 is Wander as in State.
            currentBehaviourStateIndex = (int)state;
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

        [ServerRpc]
        public void SwingAttackHitServerRpc()
        {
            DamagePlayerClientRpc();
        }

        [ClientRpc]
        public void DamagePlayerClientRpc()
        {
            // Only colliders on layer 3 are tested, and triggers are ignored.
            var hitMask = 1 << 3;
            // OverlapBox takes half-extents, so the tested box is twice attackArea's lossy scale,
            // unrotated and centred on attackArea.
            var hitColliders = Physics.OverlapBox(attackArea.position, attackArea.lossyScale, Quaternion.identity, hitMask, QueryTriggerInteraction.Ignore);
            if (hitColliders.Length != 0)
            {
                // Only the server sends the hit sound, so it plays once instead of once per
                // client.
                if (IsServer) PlaySoundClientRpc(4);
                foreach (var player in hitColliders)
                {
                    // Every client runs the same overlap, but each one damages only its own local
                    // player, so each player is hit once, by their own client.
                    if (player.GetComponent<PlayerControllerB>() != GameNetworkManager.Instance.localPlayerController) continue;
                    player.GetComponent<PlayerControllerB>().DamagePlayer(Plugin.ShadowSlashDamage.Value, true, true, CauseOfDeath.Mauling);
                }
            }
        }
    }
}
