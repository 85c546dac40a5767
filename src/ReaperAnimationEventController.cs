using System.Linq;
using UnityEngine;

namespace Tartarus
{
    // This class just exists so that the animation events for the reaper can work because otherwise it cant get the reaper script from just the animator
    public class ReaperAnimationEventController : MonoBehaviour
    {
        [SerializeField]
        private ReaperEnemyAI reaperEnemyAI;

        /// <summary>
        /// This is called by name from an animation event, so renaming it breaks that event.
        /// </summary>
        public void EyeGlow()
        {
            reaperEnemyAI.EyeGlow();
        }
    }
}
