/*
 * Spawns a capture or release burst with sound at a creature's position. Preload loads both
 * effects and three clips each from an embedded asset bundle. Play filters each event through
 * Accept, then sizes and lifts the burst using the creature prefab's capsule collider. It rotates
 * through the clips and routes the sound to the game's SFX mixer group. Clear destroys the shared
 * root, forgets the mixer and unloads the bundle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace FeedLikeGrandma
{
    // Cosmetic capture and release bursts for the Taming Orb. GUID dedupe drops repeated
    // events, and events whose send time lies outside the lifetime window are ignored.
    internal static class TamingOrbEffects
    {
        /// <summary>
        /// Accepted events in arrival order; entries leave from the front once their send time
        /// falls below now minus Lifetime.
        /// </summary>
        private static readonly Queue<(Guid id, long sent)> Recent = new Queue<(Guid, long)>();
        /// <summary>
        /// Window size, in the same units as sent and now.
        /// </summary>
        private const long Lifetime = 50000000;
        private static AssetBundle _bundle;
        private static (GameObject prefab, AudioClip[] clips) _capture, _release;
        private static GameObject _root;
        private static AudioMixer _mixer;
        private static AudioMixerGroup _sfx;
        private static int _captureTake, _releaseTake;
        internal static bool Accept(Guid id, long sent, long now)
        {
            // E.g. with now 100000000, sent 40000000 lies below 50000000 and is dropped before any
            // bookkeeping.
            if (sent < now - Lifetime || sent > now + Lifetime) return false;
            while (Recent.Count != 0 && Recent.Peek().sent < now - Lifetime) Recent.Dequeue();
            // A GUID already seen within the window is rejected even when its send time differs.
            foreach (var seen in Recent) if (seen.id == id) return false;
            Recent.Enqueue((id, sent));
            return true;
        }

        internal static void Preload()
        {
            try
            {
                // A missing resource throws into the catch, leaving both effects empty so Play
                // does nothing.
                using (System.IO.Stream stream = typeof(TamingOrbEffects).Assembly.GetManifestResourceStream(nameof(FeedLikeGrandma) + ".OrbEffects") ?? throw new System.IO.InvalidDataException("Missing Orb effects bundle."))
                using (System.IO.MemoryStream data = new System.IO.MemoryStream())
                {
                    stream.CopyTo(data); _bundle = AssetBundle.LoadFromMemory(data.ToArray());
                    if (!_bundle) throw new System.IO.InvalidDataException("Invalid Orb effects bundle.");
                    _capture = Load(_bundle, "capture"); _release = Load(_bundle, "release");
                }
            }
            catch (Exception exception) { FeedLikeGrandmaPlugin.Log.LogWarning($"Could not preload Taming Orb effects: {exception.Message}"); }
        }

        private static (GameObject, AudioClip[]) Load(AssetBundle bundle, string name)
        {
            AudioClip[] clips = new AudioClip[3];
            // Clips are looked up as name0 to name2; a missing clip stays null, and Play skips the
            // sound when that take comes up.
            for (int i = 0; i < clips.Length; i++) clips[i] = bundle.LoadAsset<AudioClip>(name + i);
            return (bundle.LoadAsset<GameObject>(name), clips);
        }

        internal static void Play(Guid id, long sent, long now, bool capture, Vector3 position, int prefab)
        {
            if (!Accept(id, sent, now)) return;
            var (effect, clips) = capture ? _capture : _release;
            if (!effect) return;
            GameObject source = ZNetScene.instance.GetPrefab(prefab);
            CapsuleCollider body = source ? source.GetComponent<CapsuleCollider>() : null;
            // Without a capsule collider the creature counts as 1.5 long and 0.5 wide.
            float length = body ? body.height * Mathf.Abs(body.transform.localScale.y) : 1.5f;
            float width = body ? body.radius * Mathf.Abs(body.transform.localScale.x) : 0.5f;
            // E.g. height 2 and radius 0.5 at unit scale give max(1.12, 0.59) = 1.12 as the scale
            // and lift the burst by 0.92.
            float scale = Mathf.Clamp(Mathf.Max(length * 0.56f, width * 1.18f), 0.55f, 2.6f);
            position.y += Mathf.Clamp(length * 0.46f, 0.32f, 2.8f);
            if (!_root) _root = new GameObject("FLG Orb Effects");
            GameObject instance = UnityEngine.Object.Instantiate(effect, position, Quaternion.identity, _root.transform);
            UnityEngine.Object.Destroy(instance, 2f);
            instance.transform.localScale = Vector3.one * scale;

            int clipIndex = capture ? _captureTake : _releaseTake;
            // Each kind keeps its own round-robin index, so successive captures play clips 0, 1,
            // 2, 0.
            if (capture) _captureTake = (clipIndex + 1) % clips.Length; else _releaseTake = (clipIndex + 1) % clips.Length;
            AudioSource audioSource = instance.GetComponent<AudioSource>();
            AudioClip clip = clips[clipIndex];
            if (!audioSource || !clip) return;
            AudioMixer master = AudioMan.instance ? AudioMan.instance.m_masterMixer : null;
            // The SFX group is looked up again only when the master mixer instance changes, and
            // stays null if no group is named exactly SFX.
            if (_mixer != master)
            {
                _mixer = master; _sfx = null;
                if (master) foreach (AudioMixerGroup group in master.FindMatchingGroups("SFX")) if (group.name == "SFX") { _sfx = group; break; }
            }
            if (_sfx) audioSource.outputAudioMixerGroup = _sfx;
            // With the SFX group found the volume is a flat 0.86; otherwise, with a master mixer
            // present, the SFX volume setting is multiplied in.
            audioSource.volume = 0.86f * (!_sfx && master ? Mathf.Clamp01(AudioMan.GetSFXVolume()) : 1f);
            audioSource.clip = clip;
            audioSource.Play();
        }

        internal static void Clear()
        {
            Recent.Clear();
            if (_root) UnityEngine.Object.Destroy(_root);
            _root = null; _sfx = null; _mixer = null; _capture = _release = default;
            // Unload(true) also destroys every asset loaded from the bundle; the clip take
            // counters are not reset.
            if (_bundle) _bundle.Unload(true);
            _bundle = null;
        }
    }
}
