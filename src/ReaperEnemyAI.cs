/*
 * Drives a hostile creature through a small state machine (search, stalk, then swing, gun or
 * elemental-skill attacks), with the owner choosing actions in DoAIInterval and
 * StickingInFrontOfPlayer. The chosen attack runs as a coroutine that changes state, animation and
 * sound through ClientRpcs and then asks the server to resolve the hit. The server relays each hit
 * to every client, and each client applies damage and knockback only to its own local player.
 * Status effects are kept in shared fields: frozenPlayer, electrocutedPlayer and their timers.
 * LateUpdate reads those fields every frame to pin frozen players in place and raise storm item
 * shocks. On death, every client plays a dissolve effect, and the server spawns a scrap reward.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Tartarus;
using Unity.Netcode;
using UnityEngine;
using Random = System.Random;

namespace Tartarus
{
    partial class ReaperEnemyAI : EnemyAI
    {
        [Conditional("DEBUG")]
        void LogIfDebugBuild(string text)
        {
        }
		
        /// <summary>
        /// Eye renderer and light that EyeGlowCoroutine tints to match the current attack.
        /// </summary>
        public MeshRenderer eyeballMesh;
        public Light eyeballLight;
		/// <summary>
		/// Prefab that the server instantiates and network-spawns at the eye transform as a scrap
		/// reward when the creature dies.
		/// </summary>
		public GrabbableObject reaperEyePrefab;
		
        /// <summary>
        /// Muzzle points for the two guns; the bullet count's parity picks which one fires, and the
        /// same parity rule picks the flare and the trail.
        /// </summary>
        public Transform leftGunAttackPoint;
        public Transform rightGunAttackPoint;
        public ParticleSystem leftGunFlare;
        public ParticleSystem rightGunFlare;
        public ParticleSystem deathParticles;
        public ParticleSystem redAuraParticles;
        public GameObject fireSkillParticle;
        public GameObject iceSkillParticle;
        public GameObject iceBreakSkillParticle;
        public GameObject electricitySkillParticle;
        public GameObject windSkillParticle;
        /// <summary>
        /// Only set in Start when the level's weather is named "Stormy"; LateUpdate uses it to
        /// raise static electricity on items.
        /// </summary>
        StormyWeather stormyWeather;
        /// <summary>
        /// Ice effect spawned on a frozen player, kept so LateUpdate can destroy it when damage
        /// breaks the freeze early.
        /// </summary>
        GameObject instantiatedIceSkillParticle;

        /// <summary>
        /// The player currently pinned by the ice skill, together with the position they are pinned
        /// to and their health when pinned; any health change releases them.
        /// </summary>
        PlayerControllerB frozenPlayer;
        /// <summary>
        /// The player hit by the electric skill within the last 5 s of its timer; while set, swings
        /// on them deal extra damage and skill choice leans to fire.
        /// </summary>
        PlayerControllerB electrocutedPlayer;
        Vector3 frozenPlayerPosition;
        float frozenPlayerPreviousHealth;
        public LayerMask bulletLayerMask;
        public TrailRenderer bulletLeft;
        public TrailRenderer bulletRight;
        /// <summary>
        /// Remaining shots in the current volley; it is refilled from Plugin.ReaperMaxBullets when
        /// a volley ends, at spawn, and after 5 s without shooting while stalking.
        /// </summary>
        public float bullets = 6f;

        /// <summary>
        /// Indexed by PlaySoundClientRpc: 0 is played for shooting, 1 for a swing, 2 when hit, 3
        /// when a swing connects and 4 for a skill.
        /// </summary>
        public List<AudioClip> audioClips = new List<AudioClip>();

        float timeSinceHittingLocalPlayer = 0;
        float timeSinceNewRandPos = 0;

        /// <summary>
        /// Server and clients all run this. The base start comes first, then the attack timers are
        /// reset, the per-enemy random stream is seeded, and the AI begins searching from the spawn
        /// point.
        /// </summary>
        public override void Start()
        {
            base.Start();
            // The weather is checked once here, so stormyWeather stays null on any level whose
            // weather is not "Stormy" at spawn.
            if ("Stormy" == WeatherRegistry.WeatherManager.GetCurrentWeatherName(RoundManager.Instance.currentLevel))
                stormyWeather = FindObjectOfType<StormyWeather>();
            LogIfDebugBuild("Example Enemy Spawned");
            timeSinceHittingLocalPlayer = 0;
            creatureAnimator.SetTrigger("startWalk");
            timeSinceNewRandPos = 0;
            positionRandomness = new Vector3(0, 0, 0);
            // Seeding with the map seed plus this enemy's index gives each enemy its own random
            // sequence, and repeats that sequence for the same seed and index.
            enemyRandom = new System.Random(StartOfRound.Instance.randomMapSeed + thisEnemyIndex);
            isDeadAnimationDone = false;
            currentBehaviourStateIndex = 0;
            StartSearch(base.transform.position);
			// Overrides the serialized bullets default with the configured volley size.
			bullets = Plugin.ReaperMaxBullets.Value;
        }
		
        /// <summary>
        /// Guards the one-time voice stop in Update so the death sound is not restarted every
        /// frame.
        /// </summary>
        bool isDeadAnimationDone;

        [Header("State")]
        public State stateType;

        // We make an enum for the different states, best practice for state machines (you can have as many as you need)
        public enum State
        {
            SearchingForPlayer,
            StickingInFrontOfPlayer,
            SwingAttackInProgress,
            GunAttackInProgress,
            SkillAttackInProgress
        }

        /// <summary>
        /// Helper transform aimed at the target's camera; only its yaw is copied into the body's
        /// rotation.
        /// </summary>
        public Transform turnCompass = null;
        /// <summary>
        /// Its position and lossyScale define the OverlapBox used for swing hits, and its scale
        /// also sizes the box around a skill's target.
        /// </summary>
        public Transform attackArea = null;

        /// <summary>
        /// Attack cooldown clocks, all counted up in Update. timeSinceAttacking gates any new
        /// action (above 1 s), timeSinceShooting gates guns (above 5 s) and bullet refills.
        /// </summary>
        float timeSinceAttacking = 0f;
        float timeSinceShooting = 0f;
        float timeSinceSwinging = 0f;
        public float searchMoveSpeed;
        public float stalkMoveSpeed;
        public float timeBeforeShooting;
        public float timeBeforePlayingShootSound;
        public float timeBetweenShots;
        public float bulletAimOffsetY;
        public float bulletAimCrouchOffsetY;
        public float swingDistance;
		/// <summary>
		/// Skill index: 0 electric, 1 ice, 2 fire, 3 wind. It is stored as a float and compared
		/// with float literals in EyeGlowCoroutine and the skill switch.
		/// </summary>
		float selectedSkillNum = 0f;
        Vector3 positionRandomness;
        /// <summary>
        /// Last destination set while stalking or swinging; the owner keeps walking to it on
        /// intervals that start an attack instead.
        /// </summary>
        Vector3 StalkPos;
        System.Random enemyRandom;
        bool hasTriggeredShockOnItem = false;
        Coroutine gunAttackCoroutine;
        Coroutine swingAttackCoroutine;
        /// <summary>
        /// Runs every frame on every client. It handles the death sound once, turns toward the
        /// target, advances every timer, and refills bullets after a quiet spell.
        /// </summary>
        public override void Update()
        {
            base.Update();

            if (isEnemyDead)
            {
                // For some weird reason I can't get an RPC to get called from HitEnemy() (works from other methods), so we do this workaround. We just want the enemy to stop playing the song.
                if (!isDeadAnimationDone)
                {
                    LogIfDebugBuild("Stopping enemy voice with janky code.");
                    isDeadAnimationDone = true;
                    creatureVoice.Stop();
                    creatureVoice.PlayOneShot(dieSFX);
                }
                
                return;
            }

            // Turns only while stalking, swinging or shooting. Lerping at 4 × deltaTime eases the
            // yaw rather than snapping it.
            if (targetPlayer && (!(stateType != State.StickingInFrontOfPlayer && stateType != State.SwingAttackInProgress) || stateType == State.GunAttackInProgress))
            {
                turnCompass.LookAt(targetPlayer.gameplayCamera.transform.position);
                transform.rotation = Quaternion.Lerp(transform.rotation, Quaternion.Euler(new Vector3(0f, turnCompass.eulerAngles.y, 0f)), 4f * Time.deltaTime);
            }
                
            timeSinceAttacking += Time.deltaTime;
            timeSinceShooting += Time.deltaTime;
            timeSinceSwinging += Time.deltaTime; // timeSinceSwinging has to counted down even if a player isn't being stuck.
            timeSinceHittingLocalPlayer += Time.deltaTime;
            timeSinceNewRandPos += Time.deltaTime;

            // A stun stops the agent each frame. DoAIInterval sets the speed again on its next
            // tick, according to the state.
            if (stunNormalizedTimer > 0f)
            {
                agent.speed = 0f;
            }
            // If 5 s pass with no shot while stalking, the magazine is topped up, so a half-spent
            // volley does not carry into the next gun attack.
            if (timeSinceShooting > 5f && stateType == State.StickingInFrontOfPlayer)
            {
                bullets = Plugin.ReaperMaxBullets.Value;
            }
        }

        /// <summary>
        /// Applies the status effects after the frame's movement, so the pinned position overwrites
        /// whatever moved the frozen player that frame.
        /// </summary>
        public void LateUpdate()
        {
            if (frozenPlayer != null && !isEnemyDead)
            {
                // Keep the frozen player in place until they take damage
                frozenPlayer.transform.position = frozenPlayerPosition;
                // Any health change, whether damage or not, ends the freeze at once: an ice-break
                // effect is spawned and the follow-up ice effect is removed. Otherwise the current
                // health becomes the new baseline.
                if (frozenPlayer.health != frozenPlayerPreviousHealth)
                {
                    frozenPlayer = null;
                    Instantiate(iceBreakSkillParticle, frozenPlayerPosition, iceBreakSkillParticle.transform.rotation);
                    if (instantiatedIceSkillParticle != null)
                        Destroy(instantiatedIceSkillParticle);
                }
                else
                    frozenPlayerPreviousHealth = frozenPlayer.health;
            }
            // Storm shock fires once per electrocution: the flag is set inside the loop and
            // cleared again only when a new electric hit lands. It needs the electrocuted player
            // to be outside the factory and the weather to be "Stormy".
            if (electrocutedPlayer != null && !isEnemyDead && !hasTriggeredShockOnItem)
            {
                if (!electrocutedPlayer.isInsideFactory)
                {
                    if ("Stormy" == WeatherRegistry.WeatherManager.GetCurrentWeatherName(RoundManager.Instance.currentLevel))
                    {
                        // Reads the local player's inventory slots and warns every occupied slot
                        // with a 3 s static charge through stormyWeather.
                        GrabbableObject[] itemSlots = GameNetworkManager.Instance.localPlayerController.ItemSlots;
                        for (int slot = 0; slot < itemSlots.Length; slot++)
                        {
                            hasTriggeredShockOnItem = true;
                            if (itemSlots[slot] == null)
                                continue;
                            stormyWeather.SetStaticElectricityWarning(itemSlots[slot].gameObject.GetComponent<NetworkObject>(), 3f);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the AI interval and decides transitions. It sets the agent speed for each state,
        /// and from the stalk state it starts swing attacks or hands off to
        /// StickingInFrontOfPlayer.
        /// </summary>
        public override void DoAIInterval()
        {
            base.DoAIInterval();
            
            if (isEnemyDead || StartOfRound.Instance.allPlayersDead)
            {
                return;
            }
            switch (stateType)
            {
                case State.SearchingForPlayer:
                    // Search lasts until a player is seen within 25 units, or, with no line of
                    // sight, sensed within 7 units.
                    agent.speed = Plugin.ReaperWanderSpeed.Value; // wander around
                    if (FoundClosestPlayerInRange(25f, 7f))
                    {
                        StopSearch(currentSearch);
                        ChangeStateClientRpc(State.StickingInFrontOfPlayer);
                        DoAnimationClientRpc("startWalk");

                        // break out of this state check, since we've already switched states
                        break;
                    }

                    break;
                case State.StickingInFrontOfPlayer:
                    agent.speed = Plugin.ReaperStalkingSpeed.Value;
                    // Stalking gives up when there is no player at all, or when the nearest one is
                    // more than 20 units away and out of sight. The search then restarts from the
                    // current position.
                    if (!TargetClosestPlayerInAnyCase() || ((Vector3.Distance(transform.position, targetPlayer.transform.position) > 20 && !CheckLineOfSightForPosition(targetPlayer.transform.position))))
                    {
                        StartSearch(transform.position);
                        ChangeStateClientRpc(State.SearchingForPlayer);
                        DoAnimationClientRpc("startWalk");

                        // break out of this state check, since we've already switched states
                        break;
                    }

                    // (otherwise) we are still targeting the same player, so continue to stalk
                    if (Vector3.Distance(transform.position, targetPlayer.transform.position) < swingDistance)
                    {
                        swingAttackCoroutine = StartCoroutine(SwingAttack());
                        ChangeStateClientRpc(State.SwingAttackInProgress);
                        break;
                    }

                    StickingInFrontOfPlayer();

                    break;
                // Gun, swing and skill states only set a speed here; their coroutines move the
                // state back to stalking when they finish.
                case State.GunAttackInProgress:
                    agent.speed = 1f;
                    break;
                case State.SwingAttackInProgress:
                    agent.speed = 0f;
                    //Stand still and attack
                    break;
                case State.SkillAttackInProgress:
                    agent.speed = 0f;
                    //Stand still and attack
                    break;
                default:
                    LogIfDebugBuild("This Behavior State doesn't exist!");
                    break;
            }
        }

        /// <summary>
        /// Returns true when the targeted player is closer than the range that applies. If a seen
        /// target exists, range is used; otherwise a target picked without line of sight must be
        /// inside senseRange. For example, with (25, 7) an unseen player 10 units away returns
        /// false.
        /// </summary>
        bool FoundClosestPlayerInRange(float range, float senseRange)
        {
            // The 1.5 buffer and the line-of-sight flag are passed to the base enemy's targeting,
            // which fills targetPlayer.
            TargetClosestPlayer(bufferDistance: 1.5f, requireLineOfSight: true);
            if (targetPlayer == null)
            {
                // Couldn't see a player, so we check if a player is in sensing distance instead
                TargetClosestPlayer(bufferDistance: 1.5f, requireLineOfSight: false);
                range = senseRange;
            }

            return targetPlayer != null && Vector3.Distance(transform.position, targetPlayer.transform.position) < range;
        }

        /// <summary>
        /// Picks the nearest of the first connectedPlayersAmount + 1 player scripts by straight
        /// distance, with no sight check. It returns false only when none is under the 2000-unit
        /// starting distance.
        /// </summary>
        bool TargetClosestPlayerInAnyCase()
        {
            mostOptimalDistance = 2000f;
            targetPlayer = null;
            for (int i = 0; i < StartOfRound.Instance.connectedPlayersAmount + 1; i++)
            {
                tempDist = Vector3.Distance(transform.position, StartOfRound.Instance.allPlayerScripts[i].transform.position);
                if (tempDist < mostOptimalDistance)
                {
                    mostOptimalDistance = tempDist;
                    targetPlayer = StartOfRound.Instance.allPlayerScripts[i];
                }
            }
            if (targetPlayer == null)
            {
                return false;
            }
            return true;
        }

		/// <summary>
		/// Owner-only action picker, called each AI interval while stalking. It tries a gun volley
		/// first, then a skill, and otherwise re-aims the stalk point; it always walks to StalkPos
		/// afterwards.
		/// </summary>
		void StickingInFrontOfPlayer()
        {
            // we are running this extra code because we want the enemy to be able to walk around and not be suck in1 place
            if (targetPlayer == null || !IsOwner)
            {
                return;
            }
            // The gun needs a 1-in-3 roll, 5 s since the last shot, 1 s since any attack, and more
            // than 10 units to the target. When this check fails, a fresh, independent roll is
            // used for the skill branch.
            if (enemyRandom.Next(0, 3) == 0 && timeSinceShooting > 5f && timeSinceAttacking > 1f && Vector3.Distance(transform.position, targetPlayer.transform.position) > 10f)
            {
                gunAttackCoroutine = StartCoroutine(GunAttack());
            }
			else if (enemyRandom.Next(0, 3) == 0 && (timeSinceAttacking > 1f))
			{
				
				int skillTypeChosen = 0;
				// The wind skill is forced when the target is under 8 units or at least 18 units
				// away. In between, ice is tried first (1-in-3, under 15 units, nobody frozen),
				// then fire (any electrocuted player, or 1-in-3). Anything left is electric (0).
				// Example: at 12 units with ice and fire rolls missed and nobody electrocuted, 0
				// is chosen.
				if(Vector3.Distance(transform.position, targetPlayer.transform.position) < 8f || Vector3.Distance(transform.position, targetPlayer.transform.position) >= 18f)
				{
					skillTypeChosen = 3; // must be wind
				}
				else if(enemyRandom.Next(0, 3) == 0 && Vector3.Distance(transform.position, targetPlayer.transform.position) < 15f && frozenPlayer == null)
				{
					skillTypeChosen = 1; // can be ice
				}
				else if(electrocutedPlayer != null || enemyRandom.Next(0, 3) == 0 && Vector3.Distance(transform.position, targetPlayer.transform.position) <= 18f)
				{
					skillTypeChosen = 2; // can be fire
				}
				// Stored before the coroutine starts so EyeGlowCoroutine and
				// SkillAttackHitServerRpc read the chosen skill.
				selectedSkillNum = skillTypeChosen;
				StartCoroutine(SkillAttack(skillTypeChosen));
			}
			else
            {
				// A point 3 units back from the player along the creature's own facing, which
				// keeps it just in front of the player rather than on top of them.
				StalkPos = targetPlayer.transform.position - transform.forward * 3f;
			}
			SetDestinationToPosition(StalkPos);
		}

		public void EyeGlow()
		{
			StartCoroutine(EyeGlowCoroutine());
		}
		
		/// <summary>
		/// Picks a color from the state and, for skills, from selectedSkillNum; any state not
		/// listed leaves the string empty. The light and eye material are then eased toward that
		/// color and back to white.
		/// </summary>
		IEnumerator EyeGlowCoroutine()
		{
            string attackColorHex = "";
            switch (stateType)
			{
				case State.SwingAttackInProgress:
                attackColorHex = "#CBCBCB";
				break;
				
				case State.GunAttackInProgress:
                attackColorHex = "#FFA500";
				break;
				
				case State.SkillAttackInProgress:
					if(selectedSkillNum == 0f)
						attackColorHex = "#FFEE8C";
					else if(selectedSkillNum == 1f)
						attackColorHex = "#48CAE4";
					else if(selectedSkillNum == 2f)
						attackColorHex = "#F94449";
					else
						attackColorHex = "#BAED91";
				break;
			}
			Color attackColor;
            // The parse result is ignored; attackColor is used whatever TryParseHtmlString
            // returns.
            ColorUtility.TryParseHtmlString(attackColorHex, out attackColor);
			float duration = 0;
			eyeballLight.color = attackColor;
			// duration grows by deltaTime / 3, so the rise lasts about 1.5 s and the fade about 3
			// s. Because each Lerp starts from the current value with a growing t, the change
			// speeds up as it goes.
			while (duration < 0.5f)
			{
				eyeballLight.intensity = Mathf.Lerp(eyeballLight.intensity, 20, duration);
				eyeballMesh.material.color = Color.Lerp(eyeballMesh.material.color, attackColor, duration);
				duration += Time.deltaTime / 3;
				yield return null;
			}
			duration = 0;
			while (duration < 1f)
			{
				eyeballLight.intensity = Mathf.Lerp(eyeballLight.intensity, 0, duration);
				eyeballMesh.material.color = Color.Lerp(eyeballMesh.material.color, Color.white, duration);
				duration += Time.deltaTime / 3;
				yield return null;
			}
		}
		
		/// <summary>
		/// Owner-side swing. It steps to 1 unit in front of the player, and 0.5 s later it animates
		/// and plays sound 1. One second after that it asks the server to resolve the hit, then
		/// returns to stalking if nothing else changed the state.
		/// </summary>
		IEnumerator SwingAttack()
		{
            //Stand still and swing
            timeSinceAttacking = 0f;
            timeSinceSwinging = 0f;
            StalkPos = targetPlayer.transform.position - transform.forward * 1f;
            SetDestinationToPosition(StalkPos);
            yield return new WaitForSeconds(0.5f);
			// Each wait is followed by a death check, so a creature killed mid-swing does not
			// animate or deal damage.
			if(isEnemyDead)
			{
				yield break;
			}
            DoAnimationClientRpc("startSwing");
            PlaySoundClientRpc(1);
            yield return new WaitForSeconds(1f);
			if(!isEnemyDead)
			{
				SwingAttackHitServerRpc();
				// Only restores stalking if the state is still the swing; a state set elsewhere
				// during the swing is left alone.
				if(stateType != State.SwingAttackInProgress)
				{
					yield break;
				}
				ChangeStateClientRpc(State.StickingInFrontOfPlayer);
			}
		}

		/// <summary>
		/// Starts a volley. The first shot fires after timeBeforePlayingShootSound plus
		/// timeBeforeShooting seconds, and ShootAttackHitServerRpc chains the remaining shots
		/// itself.
		/// </summary>
		IEnumerator GunAttack()
		{
			//Stand still and shoot
            timeSinceAttacking = 0f;
			timeSinceShooting = 0f;
			ChangeStateClientRpc(State.GunAttackInProgress);
            DoAnimationClientRpc("startShoot");
            yield return new WaitForSeconds(timeBeforePlayingShootSound);
            PlaySoundClientRpc(0);
            yield return new WaitForSeconds(timeBeforeShooting);
			
			ShootAttackHitServerRpc();
		}
		
		/// <summary>
		/// Owner-side skill cast: enter the skill state, animate, play sound 4 after 1.5 s, then
		/// resolve the skill 0.8 s later (2.3 s in all). Stalking resumes afterwards unless the
		/// state changed meanwhile.
		/// </summary>
		IEnumerator SkillAttack(int skillTypeChosen)
		{
			//Meditate a little
			timeSinceAttacking = 0f;
			ChangeStateClientRpc(State.SkillAttackInProgress);
            DoAnimationClientRpc("startSkill");
			yield return new WaitForSeconds(1.5f);
			PlaySoundClientRpc(4);
            yield return new WaitForSeconds(0.8f);
			SkillAttackHitServerRpc();
			if(stateType != State.SkillAttackInProgress)
			{
				yield break;
			}
			ChangeStateClientRpc(State.StickingInFrontOfPlayer);
        }
		
		/// <summary>
		/// Damage is applied after the base hit handling. Only the owner decides death, and a
		/// surviving creature flinches only while searching or stalking.
		/// </summary>
		public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
			if(isEnemyDead)
			{
				return;
			}
			// force is subtracted directly; a force-3 hit on 5 HP leaves 2.
			enemyHP -= force;
			PlaySoundClientRpc(2);
			
            if (IsOwner)
			{
				if (enemyHP <= 0 && !isEnemyDead)
				{
					// Our death sound will be played through creatureVoice when KillEnemy() is called.
					// KillEnemy() will also attempt to call creatureAnimator.SetTrigger("KillEnemy"),
					// so we don't need to call a death animation ourselves.

					// We need to stop our search coroutine, because the game does not do that by default.
					DeathServerRpc();
					if (gunAttackCoroutine != null)
						StopCoroutine(gunAttackCoroutine);
					if (swingAttackCoroutine != null)
						StopCoroutine(swingAttackCoroutine);
					if (searchCoroutine != null)
						StopCoroutine(searchCoroutine);
					KillEnemyOnOwnerClient();
					return;
				}
			}
			if(stateType == State.SearchingForPlayer || stateType == State.StickingInFrontOfPlayer)
				DoAnimationClientRpc("takeDamage");
		}

		[ServerRpc]
        public void DeathServerRpc()
        {
            // Relays the death to every client.
            DeathClientRpc();
        }
		
        [ClientRpc]
        public void SpawnItemClientRpc(int scrapValueSpawned, NetworkObjectReference objectSpawned)
        {
            objectSpawned.TryGet(out NetworkObject spawnedObject);
            spawnedObject.GetComponent<GrabbableObject>().SetScrapValue(scrapValueSpawned);
            RoundManager.Instance.totalScrapValueInLevel += scrapValueSpawned;
        }

        /// <summary>
        /// Sent unreliably, so a dropped packet skips the dissolve on that client. The reward spawn
        /// is limited to the server, so exactly one networked reward is created.
        /// </summary>
        [ClientRpc(Delivery = RpcDelivery.Unreliable)]
		public void DeathClientRpc()
        {
            StartCoroutine(DeathCoroutine());
			StartCoroutine(Ext.WaitAndDo(() =>
			{
				
			}, 0.7f, () =>
			{
				// Only the server may spawn the networked reward
				if (!IsServer)
					return;
				// Spawned at the eye transform with the creature's rotation, then network-spawned
				// before its value is sent to the clients.
				var eyeObject = Instantiate(reaperEyePrefab.gameObject, eye.position, transform.rotation);
				if (eyeObject != null)
				{
					eyeObject.GetComponent<NetworkObject>().Spawn();
					SpawnItemClientRpc(Plugin.ReaperRewardValue.Value, eyeObject);
				}
			}));
        }

        /// <summary>
        /// Plays the death sound, swaps the red aura for death particles, and dissolves every
        /// material on every skinned mesh. _DissolveAmount rises from 0 to 1 over about 3 s and is
        /// then set to exactly 1.
        /// </summary>
        public IEnumerator DeathCoroutine()
        {
            creatureVoice.PlayOneShot(dieSFX);
            redAuraParticles.Stop();
			deathParticles.Play();
            List<Material> materialList = new List<Material>();
            float duration = 0;
            // renderer.materials is gathered once up front so the loop below writes to the same
            // material list each frame.
            foreach (SkinnedMeshRenderer renderer in skinnedMeshRenderers)
            {
                foreach (Material material in renderer.materials)
                {
                    materialList.Add(material);
                }
            }
            while (duration < 1)
            {
                foreach (Material material in materialList)
                {
                    material.SetFloat("_DissolveAmount", duration);
                }
                duration += Time.deltaTime / 3;
                yield return null;
            }
            foreach (Material material in materialList)
            {
                material.SetFloat("_DissolveAmount", 1);
            }
        }
        [ClientRpc(Delivery = RpcDelivery.Unreliable)]
        public void PlaySoundClientRpc(int index)
        {
            // The index must be valid for audioClips; see the index list on that field.
            creatureSFX.PlayOneShot(audioClips[index]);
        }

        [ClientRpc]
        public void ChangeStateClientRpc(State state)
        {
            // Every state change for the AI should go through here so all clients agree on
            // stateType.
            stateType = state;
        }

        [ClientRpc(Delivery = RpcDelivery.Unreliable)]
        public void DoAnimationClientRpc(string animationName)
        {
            LogIfDebugBuild("Animation: " + animationName);
            // Triggers on the Animator; the name must match a trigger defined on the controller.
            creatureAnimator.SetTrigger(animationName);
        }
		
		[ServerRpc]
		public void SwingAttackHitServerRpc()
        {
            // Swing resolution: the server relays the hit so every client tests its own local
            // player against the box.
            DamagePlayerClientRpc();
        }
        [ClientRpc]
        public void DamagePlayerClientRpc()
        {
            // Overlaps the attack box with the player layer and plays the impact sound once, from
            // the server, when anything is inside. Only a collider belonging to this client's
            // local player is then damaged and knocked back.
            timeSinceHittingLocalPlayer = 0;
            // OverlapBox reads this value as a layer bit mask, so 8 selects layer 3. The box takes
            // lossyScale as half extents, so it spans twice attackArea's world scale.
            int hitMask = 8;// so much for traditional culling
            Collider[] hitColliders = Physics.OverlapBox(attackArea.position, attackArea.lossyScale, Quaternion.identity, hitMask, QueryTriggerInteraction.Ignore); // Gets all the colliders in a large box around the enemy in the player layer.
            if (hitColliders.Length != 0)
            {
				if(IsServer)
				{
					PlaySoundClientRpc(3);
				}
				foreach (Collider player in hitColliders)
                {
                    if (player.GetComponent<PlayerControllerB>() != GameNetworkManager.Instance.localPlayerController)
                    {
                        continue;
                    }
                    // A null result from the base collision check skips the player; the return
                    // value gets the damage.
                    PlayerControllerB playerControllerB = MeetsStandardPlayerCollisionConditions(player);
                    if (playerControllerB == null)
                        continue;
                    // The push is reset before damage, so knockback from this swing replaces any
                    // push still fading out.
                    playerControllerB.externalForceAutoFade = Vector3.zero;
                    // An electrocuted target takes the bash damage times the shock multiplier,
                    // rounded; for example 30 × 1.5 gives 45. Every other player takes plain bash
                    // damage.
                    if (electrocutedPlayer != null)
                    {
                        if (electrocutedPlayer == playerControllerB)
                            playerControllerB.DamagePlayer((int)Mathf.Round(Plugin.ReaperBashDamage.Value * Plugin.ReaperShockedDamageMultiplier.Value), hasDamageSFX: true, callRPC: true, CauseOfDeath.Bludgeoning, 0, false, Vector3.Normalize(playerControllerB.gameplayCamera.transform.position - transform.position) * 150 / Vector3.Distance(playerControllerB.gameplayCamera.transform.position, transform.position));
                        else
                            playerControllerB.DamagePlayer(Plugin.ReaperBashDamage.Value, hasDamageSFX: true, callRPC: true, CauseOfDeath.Bludgeoning, 0, false, Vector3.Normalize(playerControllerB.gameplayCamera.transform.position - transform.position) * 150 / Vector3.Distance(playerControllerB.gameplayCamera.transform.position, transform.position));
                    }
                    else
                        playerControllerB.DamagePlayer(Plugin.ReaperBashDamage.Value, hasDamageSFX: true, callRPC: true, CauseOfDeath.Bludgeoning, 0, false, Vector3.Normalize(playerControllerB.gameplayCamera.transform.position - transform.position) * 150 / Vector3.Distance(playerControllerB.gameplayCamera.transform.position, transform.position));
                    // The knockback points away from the creature and slightly up, and scales with
                    // 90 / distance; at 3 units it adds a push of magnitude 30.
                    playerControllerB.externalForceAutoFade += Vector3.Normalize(playerControllerB.transform.position - transform.position + Vector3.up) * 90 / Vector3.Distance(playerControllerB.gameplayCamera.transform.position, transform.position);
                    HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
                }
            }
        }
		
		[ServerRpc]
        public void SkillAttackHitServerRpc()
        {
            // Sends the current target and selected skill to every client; the target's
            // NetworkBehaviourReference lets each client find the same player.
            SkillDamagePlayerClientRpc(targetPlayer, selectedSkillNum);
        }
        [ClientRpc]
        public void SkillDamagePlayerClientRpc(NetworkBehaviourReference playerRef, float skillNum)
        {
            PlayerControllerB playerControllerB;
            playerRef.TryGet(out playerControllerB);
            timeSinceHittingLocalPlayer = 0;

            // Electricity is the default, so skill 0 and any value outside 1 to 3 both use it.
            GameObject particle = electricitySkillParticle;
            switch (skillNum)
            {
                case 1: //Ice
                    particle = iceSkillParticle; 
                    break;
                case 2: //Fire
                    particle = fireSkillParticle;
                    break;
                case 3: //Wind
                    particle = windSkillParticle;
                    break;
            }
            GameObject particleInstance = Instantiate(particle, playerControllerB.transform.position, particle.transform.rotation);
            // Kept only for ice, so LateUpdate can destroy it if the freeze is broken by damage.
            if(skillNum == 1)
                instantiatedIceSkillParticle = particleInstance;
            // The spawned effect must have a FollowSelectedPlayer component; it is told to track
            // the target's transform.
            particleInstance.GetComponent<FollowSelectedPlayer>().targetPlayerTransform = playerControllerB.transform;
            
            int hitMask = 8;// so much for traditional culling
            // The box is centred on the target player rather than on the creature, and uses
            // attackArea's scale as half extents.
            Collider[] hitColliders = Physics.OverlapBox(playerControllerB.transform.position, attackArea.lossyScale, Quaternion.identity, hitMask, QueryTriggerInteraction.Ignore); // Gets all the colliders in a large box around the target player in the player layer.
            if (hitColliders.Length != 0)
            {
                foreach (Collider player in hitColliders)
                {
                    if (player.GetComponent<PlayerControllerB>() != GameNetworkManager.Instance.localPlayerController)
                    {
                        continue;
                    }
                    // Only the local-player check gates the effects below; they are applied to the
                    // targeted player, playerControllerB.
                    PlayerControllerB playerControllerB1 = MeetsStandardPlayerCollisionConditions(player);
                    playerControllerB.externalForceAutoFade = Vector3.zero;
                    switch (skillNum)
                    {
                        case 0: //Electric
                            // Electric: damage and a big shake, then the target is marked
                            // electrocuted and the storm shock is re-armed. Ext.WaitAndDo is
                            // passed 1 s and then 5 s; when the last step runs, the mark is
                            // cleared only if it still names this player.
                            StartCoroutine(Ext.WaitAndDo(() =>
                            {
                                playerControllerB.DamagePlayer(Plugin.ReaperElectricitySkillDamage.Value, hasDamageSFX: true, callRPC: true, CauseOfDeath.Electrocution, 0, false);
                                HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
                            }, 1f, () =>
                            {
                                StartCoroutine(Ext.WaitAndDo(() =>
                                {
                                    if (playerControllerB == targetPlayer)
                                        electrocutedPlayer = playerControllerB;
                                    hasTriggeredShockOnItem = false;
                                }, 5f, () =>
                                {
                                    if (playerControllerB == electrocutedPlayer)
                                    {
                                        electrocutedPlayer = null;
                                    }
                                }));
                            }));
                        break;
                        case 1: //Ice
                            // Ice: an already frozen player takes no damage again. With 1 s and
                            // then 3 s passed to Ext.WaitAndDo, the target is pinned at its
                            // current position with health as the baseline, then released with an
                            // ice-break effect if still frozen.
                            StartCoroutine(Ext.WaitAndDo(() =>
                            {
                                if(playerControllerB != frozenPlayer)
                                    playerControllerB.DamagePlayer(Plugin.ReaperIceSkillDamage.Value, hasDamageSFX: true, callRPC: true, CauseOfDeath.Unknown);
                                HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);// Using Small ShakeType as we are freezing the player
                            }, 1f, () =>
                            {
                                StartCoroutine(Ext.WaitAndDo(() =>
                                {
                                    // Freeze Player
                                    if (playerControllerB == targetPlayer)
                                    {
                                        frozenPlayerPosition = playerControllerB.transform.position; 
                                        frozenPlayer = playerControllerB;
                                        frozenPlayerPreviousHealth = frozenPlayer.health;
                                    }
                                }, 3f, () => // Unfreeze Player
                                {
                                    if (frozenPlayer != null)
                                    {
                                        if (playerControllerB == frozenPlayer)
                                        {
                                            frozenPlayer = null;
                                            Instantiate(iceBreakSkillParticle, playerControllerB.transform.position, iceBreakSkillParticle.transform.rotation);
                                        }
                                    }
                                }));
                            }));
                        break;
                        case 2: //Fire
                            // Fire deals its hit at once, then FireDotCoroutine adds burning
                            // ticks.
                            playerControllerB.DamagePlayer(Plugin.ReaperFireSkillDamage.Value, hasDamageSFX: true, callRPC: true, CauseOfDeath.Burning);
                            HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
                            StartCoroutine(FireDotCoroutine(playerControllerB));
                        break;
                        case 3: //Wind
                            // Wind: damage and a small shake, with 1.5 s passed to Ext.WaitAndDo.
                            // Its second step pushes the player away when the creature is within
                            // 10 units of its target and pulls them in otherwise, with strength 90
                            // / distance; at 6 units that is magnitude 15.
                            StartCoroutine(Ext.WaitAndDo(() =>
                            {
                                playerControllerB.DamagePlayer(Plugin.ReaperWindSkillDamage.Value, hasDamageSFX: true, callRPC: true, CauseOfDeath.Unknown);
                                HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
                            }, 1.5f, () =>
                            {
                                if(Vector3.Distance(transform.position, targetPlayer.transform.position) < 10)
                                    playerControllerB.externalForceAutoFade += Vector3.Normalize(playerControllerB.transform.position - transform.position + Vector3.up) * 90 / Vector3.Distance(playerControllerB.gameplayCamera.transform.position, transform.position);
                                else
                                    playerControllerB.externalForceAutoFade += Vector3.Normalize(playerControllerB.transform.position - transform.position + Vector3.up) * -90 / Vector3.Distance(playerControllerB.gameplayCamera.transform.position, transform.position);
                            }));
                        break;
                    }
                }
            }
        }
        // We deal fire dot damage in 5 intervals
        IEnumerator FireDotCoroutine(PlayerControllerB playerControllerB)
        {
            yield return new WaitForSeconds(0.5f);
            int timesDotHit = 0;
            float duration = 0;
            while (timesDotHit < 5)
            {
                duration += Time.deltaTime;
                if (duration > 0.8f)
                {
                    duration = 0f;
                    timesDotHit += 1;
                    playerControllerB.DamagePlayer(Plugin.ReaperFireDotSkillDamage.Value, hasDamageSFX: true, callRPC: true, CauseOfDeath.Burning);
                }
                yield return null;
            }
        }

        [ServerRpc]
        public void ShootAttackHitServerRpc()
        {
            // One call fires one shot and schedules the next. Bullets drop before the gun is
            // chosen, so with 6 loaded the first shot (5 left) comes from the right gun and the
            // next (4 left) from the left, alternating.
            if (bullets > 0)
			{
				bullets--;

                if (targetPlayer != null)
                {
                    // Aims at the target's feet plus bulletAimOffsetY, with bulletAimCrouchOffsetY
                    // added on top when they crouch.
                    Vector3 aim = targetPlayer.transform.position;
                    if (targetPlayer.isCrouching)
                        aim.y += bulletAimCrouchOffsetY;
                    aim.y += bulletAimOffsetY; // Lower our aim to the player's chest region
                    var startPosition = leftGunAttackPoint;
                    if(bullets % 2 != 0)
                        startPosition = rightGunAttackPoint;
                    GunFlareClientRpc();
                    // The first linecast finds the trail's end point and hits any breakable
                    // object, turret or landmine on the MapHazards layer with force 1. A miss
                    // draws the trail 100 units ahead of the gun.
                    if (Physics.Linecast(startPosition.position, aim, out RaycastHit hit, bulletLayerMask.value))
                    {
                        if (hit.collider.gameObject.layer == LayerMask.NameToLayer("MapHazards"))
                        {
                            BreakableObject breakableObject;
                            Turret turret;
                            Landmine landmine;
                            if (hit.collider.gameObject.TryGetComponent(out breakableObject))
                            {
                                breakableObject.GetComponent<IHittable>().Hit(1, Vector3.forward);
                            }
                            else if (hit.collider.gameObject.TryGetComponent(out turret))
                            {
                                turret.GetComponent<IHittable>().Hit(1, Vector3.forward);
                            }
                            else if (hit.collider.gameObject.TryGetComponent(out landmine))
                            {
                                landmine.GetComponent<IHittable>().Hit(1, Vector3.forward);
                            }
                        }
                        BulletTrailClientRpc(hit.point);
                    }
                    else
                    {
                        BulletTrailClientRpc(startPosition.position + transform.forward * 100f);
                    }
                    // A second, identical linecast decides player damage; only a collider tagged
                    // "Player" counts, and damage goes to targetPlayer, not to whatever was hit.
                    if (Physics.Linecast(startPosition.position, aim, out RaycastHit playerHit, bulletLayerMask.value))
                    {
                        if (targetPlayer != null && playerHit.transform.gameObject.CompareTag("Player"))
                        {
                            LogIfDebugBuild("Bullet hit player!");
                            timeSinceHittingLocalPlayer = 0f;
                            DamagePlayerClientRpc(targetPlayer, playerHit.transform.gameObject);
                        }
                    }
                }

				// Shots repeat every timeBetweenShots until the magazine is empty. The last shot
				// then sets the server's state back to stalking and reloads, but only if the
				// volley was still in the gun state.
				if (bullets > 0)
				{
					// Kept as the gun attack's coroutine, so a death stops the rest of the volley.
					gunAttackCoroutine = StartCoroutine(Ext.WaitAndDo(() =>
					{
						
					}, timeBetweenShots, () =>
					{
						ShootAttackHitServerRpc();
					}));
				}
				else if(stateType == State.GunAttackInProgress)
				{
					stateType = State.StickingInFrontOfPlayer;
					bullets = Plugin.ReaperMaxBullets.Value;
				}
				
			}
        }

        [ClientRpc]
        public void DamagePlayerClientRpc(NetworkBehaviourReference playerRef, NetworkObjectReference hitObjectRef)
        {
            PlayerControllerB playerControllerB;
            playerRef.TryGet(out playerControllerB);
            NetworkObject networkObject;
            hitObjectRef.TryGet(out networkObject);
            if (playerControllerB == GameNetworkManager.Instance.localPlayerController)
            {
                playerControllerB.externalForceAutoFade = Vector3.zero;
                // Only damage to the local player should be handled in this function
                playerControllerB.DamagePlayer(Plugin.ReaperGunDamage.Value, hasDamageSFX: true, callRPC: true, CauseOfDeath.Gunshots, 0, false, Vector3.Normalize(playerControllerB.gameplayCamera.transform.position - transform.position) * 60 / Vector3.Distance(playerControllerB.gameplayCamera.transform.position, transform.position));
                playerControllerB.externalForceAutoFade += Vector3.Normalize(playerControllerB.transform.position - transform.position + Vector3.up) * 32 / Vector3.Distance(playerControllerB.gameplayCamera.transform.position, transform.position);
            }
        }
		
        [ClientRpc]
        public void BulletTrailClientRpc(Vector3 HitPoint)
        {
            // Every client animates the trail from its own copy of the muzzle positions.
            StartCoroutine(BulletTrail(HitPoint));   
        }

        /// <summary>
        /// Chooses the gun by the parity of this client's bullets value. The trail then moves from
        /// the muzzle to HitPoint at 150 units per second, so 30 units takes about 0.2 s, and is
        /// hidden on arrival.
        /// </summary>
        private IEnumerator BulletTrail(Vector3 HitPoint) 
        { 
            TrailRenderer trail = bullets % 2 == 0 ? bulletLeft : bulletRight; 
            Vector3 startPosition = bullets % 2 == 0 ? leftGunAttackPoint.position : rightGunAttackPoint.position;
            trail.transform.position = startPosition; 
            float distance = Vector3.Distance(trail.transform.position, HitPoint);
            float remainingDistance = distance; 
            trail.gameObject.SetActive(true); 
            while (remainingDistance > 0) 
            { 
                // The t value is the fraction of distance already covered, so the trail reaches
                // HitPoint exactly when remainingDistance reaches zero.
                trail.transform.position = Vector3.Lerp(startPosition, HitPoint, 1 - (remainingDistance / distance));
                remainingDistance -= 150f * Time.deltaTime; 
                yield return null; 
            } 
            trail.transform.position = HitPoint; 
            trail.gameObject.SetActive(false); 
        }
		
        [ClientRpc]
        public void GunFlareClientRpc()
        {
            // Uses the same parity rule as the shot: even fires the left flare, odd the right.
            if(bullets % 2 == 0)
            {
                leftGunFlare.Play();
            }
            else
            {
                rightGunFlare.Play();  
            }
        }
    }
}
