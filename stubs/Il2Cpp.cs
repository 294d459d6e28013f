// Stand-in for the game's own scripts (as IL2CPP proxies in the Il2Cpp namespace): the chainsaw's
// manager and the pull-start handle's. Game.cs builds the chainsaw prefab that holds them.
using UnityEngine;

namespace Il2Cpp
{
    public class ChainsawManager : Behaviour
    {
        public AudioClip chainsawStartSound;
        public AudioClip chainsawStopSound;
        public AudioClip chainsawIdle;
        public AudioClip chainsawRevved;
        public AudioSource audioSourceA;
        public AudioSource audioSourceB;
        public ParticleSystem smokeParticleSystem;
        public bool isRunning;
        public bool isRevved;

        /// <summary>Plays the start clip and the idle loop on the saw's own source.</summary>
        public void StartChainsaw()
        {
            isRunning = true;
            audioSourceA.PlayOneShot(chainsawStartSound, 1f);
            audioSourceA.Play();
        }

        public void StopChainsaw()
        {
            isRunning = false;
            audioSourceA.Stop();
            audioSourceB.Stop();
        }
    }

    public class PullStartHandleManager : Behaviour
    {
    }
}
