/*
 * Fires one spear by playing its release and travel sounds and the TriggerSpear animation, then
 * after 0.5 seconds it stops the travel sound and plays the hit sound.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace Tartarus;
public class Block4SpearController : MonoBehaviour
{
    public Animator animator;
    public AudioSource spearReleasePointSource;
    public AudioSource spearSource;
    public AudioClip spearHitSound;
    public void ReleaseSpear()
    {
        StartCoroutine(Ext.WaitAndDo(() =>
        {
            spearSource.Play();
            spearReleasePointSource.Play();
            animator.SetTrigger("TriggerSpear");
        }, 0.5f, () =>
        {
            spearSource.Stop();
            spearSource.PlayOneShot(spearHitSound);
        }));
    }
}
