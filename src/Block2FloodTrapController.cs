/*
 * Watches for an idol inside a box volume and, once the idol has moved from where it was first
 * found, closes the room by firing the animator's FloodStart trigger, playing the door and
 * tentacle sounds and fading the face sources up. CheckForIdol re-arms itself every second until
 * it finds the idol and records its position, and Update then compares the idol with that position
 * each frame. startedFloodTrap keeps the trap to a single start.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace Tartarus;
public class Block2FloodTrapController : MonoBehaviour
{
    [SerializeField] private List<AudioSource> faceAudioSources;
    [SerializeField] private AudioSource doorAudioSource;
    [SerializeField] private Animator m_Animator;
    [SerializeField] private Transform purpleIdolDetectBox;
    [SerializeField] private AudioClip doorCloseSound;
    [SerializeField] private AudioClip doorOpenSound;
    [SerializeField] private AudioClip tentaclesShiftSound;

    bool foundIdol = false;
    bool startedFloodTrap = false;
    PurpleIdol purpleIdol;
    Vector3 purpleIdolSpawnPosition;
    float timeSinceAlive = 0f;
    void Start()
    {
        CheckForIdol();

    }

    private void CheckForIdol()
    {
        StartCoroutine(Ext.WaitAndDo(() => { }, 1f, () =>
        {
            int mask = 1 << 6;
            // OverlapBox takes half extents, so the box covers twice the detect transform's local
            // scale, and only colliders on layer 6 are returned.
            Collider[] colliders = Physics.OverlapBox(purpleIdolDetectBox.position, purpleIdolDetectBox.localScale, Quaternion.identity, mask);
            if (colliders.Length != 0)
            {
                foreach (Collider collider in colliders)
                {
                    if (collider.TryGetComponent<PurpleIdol>(out PurpleIdol purpleIdolLocal))
                    {
                        purpleIdol = purpleIdolLocal;
                        purpleIdolSpawnPosition = purpleIdol.transform.position;
                        break;
                    }
                }
            }

            // With no idol found, another check is scheduled, and this repeats with no limit until
            // one turns up.
            if (purpleIdol == null)
            {
                CheckForIdol();
            }
        })); //Check every second
    }

    void Update()
    {
        timeSinceAlive += UnityEngine.Time.deltaTime;
        if (purpleIdol != null)
        {
            if (purpleIdol.transform.position != purpleIdolSpawnPosition && !startedFloodTrap)
            {
                // Movement only counts after more than 2 seconds since this component started. A
                // move seen at 1.5 s starts the trap on the first frame past 2 s, as long as the
                // idol is still off its spawn position.
                if (timeSinceAlive > 2)
                {
                    startedFloodTrap = true;
                    FloodStart();
                }
            }
        }
    }

    private void FloodStart()
    {
        m_Animator.SetTrigger("FloodStart");
        doorAudioSource.PlayOneShot(doorCloseSound);
        doorAudioSource.PlayOneShot(tentaclesShiftSound);
        foreach (AudioSource audioSource in faceAudioSources)
        {
            StartCoroutine(FadeSource(audioSource, true));
        }
    }

    private void FloodStop()
    {
        doorAudioSource.PlayOneShot(doorOpenSound);
        doorAudioSource.PlayOneShot(tentaclesShiftSound);
        foreach (AudioSource audioSource in faceAudioSources)
        {
            StartCoroutine(FadeSource(audioSource, false));
        }
    }

    /// <summary>
    /// Ramps a source's volume linearly between 0 and 0.3 over 0.25 s, so a fade-in gives 0.15 at
    /// 0.125 s. The loop exits on the frame where elapsed time passes 0.25 before writing that
    /// frame's value, so the final assignment sets the exact end volume.
    /// </summary>
    private IEnumerator FadeSource(AudioSource audioSource, bool fadeIn)
    {
        float timeElapsed = 0;
        while (timeElapsed < 0.25f)
        {
            if (!fadeIn)
                audioSource.volume = Mathf.Lerp(0.3f, 0f, timeElapsed / 0.25f);
            else
                audioSource.volume = Mathf.Lerp(0f, 0.3f, timeElapsed / 0.25f);

            timeElapsed += Time.deltaTime;
            yield return null;
        }
        if (fadeIn)
            audioSource.volume = 0.3f;
        else
            audioSource.volume = 0f;
    }
}
