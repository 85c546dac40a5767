// Stand-in for the host game's player (GameNetcodeStuff.PlayerControllerB) and its dead body: a
// plain stand-in that takes damage, dies, spawns a body and teleports, so a run can be read.
using UnityEngine;
using Unity.Netcode;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public int health = 100;
        public bool isPlayerDead;
        public CauseOfDeath causeOfDeath;
        public DeadBodyInfo deadBody;
        public Camera gameplayCamera;
        public ulong actualClientId;
        public bool isInHangarShipRoom;
        public bool isInsideFactory = true;
        public bool isCrouching;
        public Vector3 externalForceAutoFade;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];

        void Awake()
        {
            var camera = new GameObject("PlayerCamera").AddComponent<Camera>();
            camera.transform.SetParent(transform, false);
            gameplayCamera = camera;
        }

        /// <summary>
        /// Applies on any instance and sends no RPC; the game applies damage only on the owner.
        /// </summary>
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead) return;
            health -= damageNumber;
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
        }

        /// <summary>
        /// ItemSlots keep their items here, whereas the game drops what the player holds on death.
        /// </summary>
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default, bool setOverrideDropItems = false)
        {
            if (isPlayerDead) return;
            isPlayerDead = true;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            if (!spawnBody) return;
            var body = new GameObject("PlayerBody");
            body.transform.position = transform.position + positionOffset;
            deadBody = body.AddComponent<DeadBodyInfo>();
            deadBody.playerScript = this;
        }

        /// <summary>
        /// Only the position is set; rotation and the other arguments are ignored.
        /// </summary>
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0, bool allowInteractTrigger = false, bool enableController = true) =>
            transform.position = pos;
    }

    /// <summary>A body of eleven limbs; attached to a transform, it follows it each frame.</summary>
    public class DeadBodyInfo : MonoBehaviour
    {
        public PlayerControllerB playerScript;
        public Rigidbody[] bodyParts;
        public Transform attachedTo;
        public Rigidbody attachedLimb;
        public bool matchPositionExactly;
        public bool canBeGrabbedBackByPlayers;

        void Awake()
        {
            bodyParts = new Rigidbody[11];
            for (int i = 0; i < bodyParts.Length; i++)
            {
                bodyParts[i] = new GameObject("Limb" + i).AddComponent<Rigidbody>();
                bodyParts[i].transform.SetParent(transform, false);
            }
        }

        void LateUpdate()
        {
            if (attachedTo != null && attachedLimb != null && matchPositionExactly)
                transform.position += attachedTo.position - attachedLimb.transform.position;
        }
    }
}
