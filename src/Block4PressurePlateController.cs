/*
 * Animates a floor plate that sinks while any player stands on it and rises when all have left,
 * and it reports its first press to the parent tile trap. Trigger enter and exit adjust a count of
 * players inside, and that count sets isPressed. Update moves the plate toward the matching
 * position each frame.
 */
using UnityEngine;

namespace Tartarus {
    public class Block4PressurePlateController : MonoBehaviour
    {
        public int inTriggerCount = 0;
        public AudioSource audioSource;
        public AudioClip pressSound;
        public AudioClip releaseSound;
        Vector3 startingPosition;
        Vector3 pressedInPosition;
        bool hasBeenPressedBefore = false;
        bool isPressed = false;
        Block4TileTrapController block4TileTrapController;
        public int plateNum;
        public void Start()
        {
            startingPosition = transform.position;
            pressedInPosition = transform.position - new Vector3(0,0.08f,0);
            block4TileTrapController = GetComponentInParent<Block4TileTrapController>();
        }
        public void Update()
        {
            if (isPressed && transform.position != pressedInPosition)
            {
                // Each frame covers deltaTime × 3 of the remaining distance, about 5% at 60 fps,
                // so the plate eases in; the y check snaps it to the end if it passes that point.
                transform.position = Vector3.Lerp(transform.position, pressedInPosition, UnityEngine.Time.deltaTime * 3);
                if (transform.position.y < pressedInPosition.y)
                    transform.position = pressedInPosition;
            } else if(!isPressed && transform.position != startingPosition) {
                transform.position = Vector3.Lerp(transform.position, startingPosition, UnityEngine.Time.deltaTime * 3);
                if (transform.position.y > startingPosition.y)
                    transform.position = startingPosition;
            }
        }
        void OnTriggerEnter(Collider other)
        {
            if (other.CompareTag("Player"))
            {
                audioSource.PlayOneShot(pressSound);
                UpdateCount(1);
                // Only the first press of this plate reaches the trap controller, and later
                // presses just move the plate and play its sound.
                if (!hasBeenPressedBefore)
                    block4TileTrapController.PressPlate(plateNum);
                hasBeenPressedBefore = true;
            }
        }

        void OnTriggerExit(Collider other)
        {
            if (other.CompareTag("Player"))
            {
                audioSource.PlayOneShot(releaseSound);
                UpdateCount(-1);
            }
        }

        private void UpdateCount(int update)
        {
            inTriggerCount += update;
            // The state only changes on 0→1 and 1→0, so a second player joining, or one of two
            // leaving, keeps the plate down.
            if (inTriggerCount == 1 && !isPressed)
            {
                //Pressed
                isPressed = true;
            }
            else if (inTriggerCount == 0 && isPressed)
            {
                //Released
                isPressed = false;
            }
        }
    }
}
