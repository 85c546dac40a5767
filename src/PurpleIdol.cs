using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Tartarus
{
    public class PurpleIdol : GrabbableObject
    {
        private bool activated = false;

        [SerializeField]
        private Animator animator;

        [SerializeField]
        private AudioClip pickupSound;

        [SerializeField]
        private AudioSource pickupSource;

        public override void Start()
        {
            base.Start();
        }

        public override void Update()
        {
            base.Update();

            // Checks if the object has been picked up
            if (hasBeenHeld && !activated)
            {
                // Plays animation and audio of the "relic" doing its weird spinning thing
                activated = true;
                pickupSource.PlayOneShot(pickupSound);
                animator.SetTrigger("Activate");
            }
        }
    }
}
