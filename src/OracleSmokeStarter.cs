using UnityEngine;

namespace GtaLaunchOracle
{
    /// <summary>Starts the mist when a placed oracle is enabled.</summary>
    public sealed class OracleSmokeStarter : MonoBehaviour
    {
        private void OnEnable()
        {
            ParticleSystem particles = GetComponent<ParticleSystem>();
            if (particles != null && !particles.isPlaying) particles.Play();
        }
    }
}
