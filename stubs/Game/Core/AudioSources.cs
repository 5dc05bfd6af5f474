// Stand-in for the game's AudioSources (the interface sound player) (the game is not available here).
using UnityEngine;

namespace DiceKingdoms.Interface
{
    public class AudioSources : MonoBehaviour
    {
        public static AudioSources instance;
        public AudioSource interfaceSource;

        private void Awake()
        {
            instance = this;
            if (interfaceSource == null) interfaceSource = GetComponent<AudioSource>();
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        public void PlayInterface(AudioClip clip)
        {
            if (clip != null && interfaceSource != null) interfaceSource.PlayOneShot(clip);
        }
    }
}
