// Stands in for Unity's built-in components the scripts touch: Animator, AudioSource, ParticleSystem, CanvasGroup, Canvas, Sprite.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Sprite : Object { }

    // Parameters only; the dialogs' isHidden bool is what the scripts read.
    public class Animator : Behaviour
    {
        Dictionary<string, bool> bools = new Dictionary<string, bool>();

        public void SetBool(string name, bool value) => bools[name] = value;
        public bool GetBool(string name) => bools.TryGetValue(name, out bool value) && value;
    }

    public class AudioSource : Behaviour
    {
        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = true;
            Debug.Log("Sound " + name);
        }

        public void Stop() => isPlaying = false;
    }

    // Alive while playing; plays when its tree activates if playOnAwake.
    public class ParticleSystem : Component
    {
        public bool playOnAwake = true;
        bool playing;

        public bool isPlaying => playing;

        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? gameObject.GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public bool IsAlive(bool withChildren = true)
        {
            foreach (ParticleSystem p in Systems(withChildren)) if (p.playing) return true;
            return false;
        }

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem p in Systems(withChildren)) p.playing = true;
        }

        public void Stop(bool withChildren = true)
        {
            foreach (ParticleSystem p in Systems(withChildren)) p.playing = false;
        }

        public void Clear(bool withChildren = true) { }

        internal override void OnActivate() { if (playOnAwake) playing = true; }
        internal override void OnDeactivate() => playing = false;
    }

    public class CanvasGroup : Behaviour
    {
        float alphaField = 1f;

        public float alpha { get => alphaField; set => alphaField = Math.Clamp(value, 0f, 1f); }
        public bool interactable { get; set; } = true;
    }

    public class Canvas : Behaviour
    {
        public static void ForceUpdateCanvases() { }
    }
}
