/*
 * Scales AudioSource volumes by the user's channel levels. Bind attaches a ClientSound to a source
 * and remembers the source's authored volume. SetLevels replaces the shared levels and raises an
 * event that every enabled instance listens to. Each source then becomes its authored volume times
 * its channel percentage. SoundOptions holds percentages from 0 to 100, and Clamp enforces that
 * range.
 */
using System;
using UnityEngine;

namespace Obvera;

[Serializable]
internal struct SoundOptions
{
    public int master, music, voice, effects, ambience, notifications;
    public bool muted, muteInBackground;

    public static SoundOptions Default => new SoundOptions
    {
        master = 100, music = 100, voice = 100, effects = 100, ambience = 100, notifications = 100, muteInBackground = true
    };

    public void Clamp()
    {
        master = Mathf.Clamp(master, 0, 100);
        music = Mathf.Clamp(music, 0, 100);
        voice = Mathf.Clamp(voice, 0, 100);
        effects = Mathf.Clamp(effects, 0, 100);
        ambience = Mathf.Clamp(ambience, 0, 100);
        notifications = Mathf.Clamp(notifications, 0, 100);
    }
}

internal sealed class ClientSound : MonoBehaviour
{
    internal enum Channel { Music, Voice, Effects, Notifications }

    /// <summary>
    /// Static and shared by every bound source.
    /// </summary>
    private static SoundOptions levels = SoundOptions.Default;
    private static event Action Changed;
    private AudioSource source;
    private Channel channel;
    private float authoredVolume;

    public static float Effects => levels.effects * 0.01f;
    public static float Ambience => levels.ambience * 0.01f;

    public static void SetLevels(SoundOptions options)
    {
        levels = options;
        Changed?.Invoke();
    }

    public static void Bind(AudioSource audio, Channel bus = Channel.Effects)
    {
        var sound = audio.gameObject.AddComponent<ClientSound>();
        sound.source = audio;
        // The authored volume is stored once, so refreshes never compound: 0.8 at 50% always gives
        // 0.4.
        sound.authoredVolume = audio.volume;
        sound.channel = bus;
        sound.Refresh();
    }

    private void OnEnable()
    {
        Changed += Refresh;
        // AddComponent runs OnEnable before Bind sets the source, so that call returns early and
        // Bind refreshes afterwards.
        if (source) Refresh();
    }
    private void OnDisable() => Changed -= Refresh;

    private void Refresh()
    {
        if (!source) return;
        // Any channel not listed here uses the effects level.
        var level = channel switch
        {
            Channel.Music => levels.music,
            Channel.Voice => levels.voice,
            Channel.Notifications => levels.notifications,
            _ => levels.effects,
        };
        source.volume = authoredVolume * (level * 0.01f);
    }
}
