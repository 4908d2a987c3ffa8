/*
 * Creates a set of unpositioned audio sources on its own object and drives them from gameplay
 * calls. These cover looping music while in the world, randomised character voice replies with a
 * cooldown, one-shot reward, chop and death sounds, and day/night or bell cues. Awake must run
 * before any other call, because every public method uses the sources it creates. The voice
 * methods share the voice source, nextVoice and previous, so a reply, death or greeting holds back
 * the others. Mute and master level are applied through the global AudioListener volume, which is
 * recomputed whenever settings, focus or pause change.
 */
using System;
using UnityEngine;

namespace Obvera
{
    public sealed class WorldAudio : MonoBehaviour
    {
        /// <summary>
        /// All but workImpacts are added in Awake with spatialBlend 0. workImpacts is created only
        /// on the first Chop.
        /// </summary>
        AudioSource music, voice, rewards, workImpacts, worldEvents, death;
        AudioClip[] lines;
        /// <summary>
        /// These start empty rather than null, so the Length checks in the acknowledgement methods
        /// work before SetSkin is called.
        /// </summary>
        AudioClip[] attackLines = Array.Empty<AudioClip>();
        AudioClip[] workLines;
        AudioClip[] chopSounds;
        AudioClip[] selectionLines = Array.Empty<AudioClip>();
        AudioClip coins, questComplete;
        /// <summary>
        /// Index of the last clip Acknowledge played, or -1 when none. It is used to avoid the same
        /// line twice in a row.
        /// </summary>
        int previous = -1;
        /// <summary>
        /// Unscaled time before which no new voice line may start. It is set after each line and
        /// after a death.
        /// </summary>
        float nextVoice;
        SoundOptions levels = SoundOptions.Default;
        NightWorldSettings settings;
        /// <summary>
        /// Null until the first WorldTime call, so the first reported time only records the state
        /// without playing a cue.
        /// </summary>
        bool? wasNight;
        bool inWorld;
        /// <summary>
        /// Base volume of the world events source before it is scaled by ClientSound.Ambience.
        /// </summary>
        float eventVolume = 0.65f;
        /// <summary>
        /// Current sanctuary id. Sanctuary ignores repeated calls with the same id.
        /// </summary>
        string sanctuary;
        /// <summary>
        /// Unscaled time of the next music check in Update. A value of 0 makes the next frame
        /// check.
        /// </summary>
        float musicCheck;
        bool focused;
        bool paused;

        void Awake()
        {
            music = gameObject.AddComponent<AudioSource>();
            music.loop = true;
            music.playOnAwake = false;
            music.spatialBlend = 0;
            music.volume = 0.30f;
            music.priority = 100;
            music.clip = Resources.Load<AudioClip>("Audio/Music/Comradeship");
            // Loading the data early lets EnsureMusic, which plays only once loadState is Loaded,
            // start the music soon after entering the world.
            if (music.clip) music.clip.LoadAudioData();

            voice = gameObject.AddComponent<AudioSource>();
            voice.playOnAwake = false; voice.spatialBlend = 0; voice.volume = 0.85f;
            voice.priority = 64;
            // Default voice lines, used until SetSkin replaces them.
            lines = Resources.LoadAll<AudioClip>("Audio/Voice");
            workLines = Array.Empty<AudioClip>();
            coins = Resources.Load<AudioClip>("Audio/Work/ReceiveGold");
            questComplete = Resources.Load<AudioClip>("Audio/QuestCompleted");
            rewards = gameObject.AddComponent<AudioSource>();
            rewards.playOnAwake = false;
            rewards.spatialBlend = 0;
            rewards.volume = 0.75f;
            death = gameObject.AddComponent<AudioSource>();
            death.playOnAwake = false;
            death.spatialBlend = 0; death.volume = 0.9f;
            death.priority = 32;
            // This may be null here. Sanctuary searches for it again later.
            settings = FindAnyObjectByType<NightWorldSettings>();
            worldEvents = gameObject.AddComponent<AudioSource>();
            worldEvents.playOnAwake = false;
            worldEvents.spatialBlend = 0;
            worldEvents.volume = 0.65f;
            worldEvents.priority = 70;
            // death shares the Voice channel with voice, so both follow the same level.
            ClientSound.Bind(music, ClientSound.Channel.Music);
            ClientSound.Bind(voice, ClientSound.Channel.Voice);
            ClientSound.Bind(death, ClientSound.Channel.Voice);
            ClientSound.Bind(rewards, ClientSound.Channel.Notifications);
        }

        public void SetSkin(CharacterSkin skin)
        {
            // A missing skin or clip set gives an empty array. The matching acknowledgement then
            // returns 0, or for attacks falls back to Acknowledge.
            attackLines = skin && skin.attackAcknowledgements != null ? skin.attackAcknowledgements : Array.Empty<AudioClip>();
            selectionLines = skin && skin.selectionAcknowledgements != null ? skin.selectionAcknowledgements : Array.Empty<AudioClip>();
            voice.Stop();
            lines = skin && skin.acknowledgements != null ? skin.acknowledgements : Array.Empty<AudioClip>();
            workLines = skin && skin.workAcknowledgements != null ? skin.workAcknowledgements : Array.Empty<AudioClip>();
            // Resetting repeat tracking and the cooldown lets the new skin speak at once.
            previous = -1; nextVoice = 0;
        }
        public void Chop()
        {
            // The source and clip list are built on first use and rebuilt if the source was
            // destroyed.
            if (!workImpacts)
            {
                workImpacts = gameObject.AddComponent<AudioSource>();
                workImpacts.playOnAwake = false; workImpacts.spatialBlend = 0; workImpacts.volume = 1;
                workImpacts.priority = 48;
                ClientSound.Bind(workImpacts, ClientSound.Channel.Effects);
                chopSounds = Resources.LoadAll<AudioClip>("Audio/Work/Chop");
            }
            // Volume scale 2 plays the chop louder than the source volume of 1.
            if (chopSounds.Length > 0) workImpacts.PlayOneShot(chopSounds[UnityEngine.Random.Range(0, chopSounds.Length)], 2f);
        }
        public void QuestCompleted() { if (questComplete) rewards.PlayOneShot(questComplete); }
        public void WorkPayment() { if (coins) rewards.PlayOneShot(coins); }
        public void GoldPickup() { if (coins) rewards.PlayOneShot(coins); }
        public void FarmHarvest(AudioClip rustle) { if (rustle) rewards.PlayOneShot(rustle); }
        public void PlayerDeath(CharacterSkin skin)
        {
            voice.Stop();
            // Voice replies are blocked for three seconds after death. Acknowledge also waits
            // while the death clip plays.
            nextVoice = Time.unscaledTime + 3f;
            AudioClip clip = skin ? skin.deathSound : null;
            if (!clip) return;
            death.clip = clip;
            death.Play();
        }
        public void EnterWorld() { inWorld = true; musicCheck = 0; EnsureMusic(); }
        void EnsureMusic()
        {
            // This is checked repeatedly because the clip may still be loading, or playback may
            // have stopped.
            if (inWorld && music.clip && music.clip.loadState == AudioDataLoadState.Loaded && !music.isPlaying) music.Play();
        }
        /// <summary>
        /// Polls at most every two unscaled seconds while in the world.
        /// </summary>
        void Update() { if (inWorld && Time.unscaledTime >= musicCheck) { musicCheck = Time.unscaledTime + 2; EnsureMusic(); } }
        void OnEnable()
        {
            focused = Application.isFocused;
            RefreshListener();
        }
        void OnApplicationFocus(bool focus)
        {
            focused = focus;
            if (!isActiveAndEnabled) return;
            RefreshListener();
            if (focus && inWorld) { musicCheck = 0; EnsureMusic(); }
        }
        void OnApplicationPause(bool pause)
        {
            paused = pause;
            if (isActiveAndEnabled) RefreshListener();
        }
        /// <summary>
        /// Restores full listener volume so the mute does not outlast this component.
        /// </summary>
        void OnDisable() { AudioListener.volume = 1; }
        void RefreshListener()
        {
            // master is a percentage, so master 80 gives a listener volume of 0.8. Being muted, or
            // having muteInBackground set while paused or unfocused, gives 0.
            AudioListener.volume = levels.muted || (levels.muteInBackground && (paused || !focused)) ? 0f : levels.master * 0.01f;
        }

        internal void ApplySound(SoundOptions options)
        {
            levels = options;
            ClientSound.SetLevels(levels);
            // The world events source scales its own base volume by the current ambience level.
            worldEvents.volume = eventVolume * ClientSound.Ambience;
            RefreshListener();
        }
        public void LeaveWorld()
        {
            inWorld = false;
            music.Stop();
            voice.Stop();
            death.Stop();
            worldEvents.Stop();
            // After this, the next WorldTime call stays silent and any Sanctuary id counts as a
            // change.
            wasNight = null;
            sanctuary = null;
        }
        public void WorldTime(float seconds, float day)
        {
            // Times at or past day count as night. With day 600, seconds 599 is day and 600 is
            // night.
            bool night = seconds >= day;
            // A cue plays only on a change between two known states.
            if (wasNight.HasValue && wasNight.Value != night && settings)
            {
                AudioClip clip = night ? settings.nightSound : settings.dawnSound;
                if (clip) worldEvents.PlayOneShot(clip);
            }
            wasNight = night;
        }
        public void Sanctuary(string id)
        {
            if (id == sanctuary) return;
            sanctuary = id;
            if (!settings) settings = FindAnyObjectByType<NightWorldSettings>();
            // A null or empty id only records the change. Bells already playing are not stopped
            // here.
            if (string.IsNullOrEmpty(id) || !settings || !settings.churchBells) return;
            worldEvents.Stop();
            worldEvents.clip = settings.churchBells;
            eventVolume = 0.85f;
            worldEvents.volume = eventVolume * ClientSound.Ambience;
            worldEvents.Play();
        }
        public void NpcGreeting(AudioClip[] clips)
        {
            // Greetings never interrupt a playing voice line, but they ignore the nextVoice
            // cooldown.
            if (clips == null || clips.Length == 0 || voice.isPlaying) return;
            voice.PlayOneShot(clips[UnityEngine.Random.Range(0, clips.Length)]);
        }

        public float SelectAcknowledgement()
        {
            // Returns 0 when nothing plays. Otherwise it returns the clip length and blocks new
            // lines until one second after the clip ends.
            if (selectionLines.Length == 0 || voice.isPlaying || Time.unscaledTime < nextVoice) return 0;
            AudioClip selected = selectionLines[UnityEngine.Random.Range(0, selectionLines.Length)];
            voice.PlayOneShot(selected);
            nextVoice = Time.unscaledTime + selected.length + 1f;
            return selected.length;
        }

        /// <summary>Battle acknowledgement; ordinary voice lines are the fallback when no battle set exists.</summary>
        public float AttackAcknowledgement()
        {
            // Acknowledge applies its own checks, including waiting for the death clip.
            if (attackLines.Length == 0) return Acknowledge();
            if (voice.isPlaying || Time.unscaledTime < nextVoice) return 0;
            AudioClip selected = attackLines[UnityEngine.Random.Range(0, attackLines.Length)];
            voice.PlayOneShot(selected);
            nextVoice = Time.unscaledTime + selected.length + 1f;
            return selected.length;
        }

        public float Acknowledge(bool working = false)
        {
            // Work lines are used only when working is true and the skin has some.
            AudioClip[] clips = working && workLines.Length > 0 ? workLines : lines;
            if (clips.Length == 0 || voice.isPlaying || death.isPlaying || Time.unscaledTime < nextVoice) return 0;
            int index = UnityEngine.Random.Range(0, clips.Length);
            // Avoids an immediate repeat. With 3 clips and previous 1, a roll of 1 becomes 2. With
            // one clip, the index stays 0.
            if (index == previous) index = (index + 1) % clips.Length;
            previous = index;
            voice.clip = clips[index];
            voice.Play();
            // The cooldown is the clip length plus 0.4 s, but never under 2.2 s. A 1 s clip blocks
            // for 2.2 s, and a 3 s clip for 3.4 s.
            nextVoice = Time.unscaledTime + Mathf.Max(2.2f, voice.clip.length + 0.4f);
            return voice.clip.length;
        }
    }
}
