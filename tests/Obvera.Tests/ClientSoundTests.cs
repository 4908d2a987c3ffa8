/*
 * Sound levels reach the listener and the bound channels: the master level is the listener's
 * volume unless sound is muted, and a bound source plays at its authored volume times its
 * channel's level, however often the levels are applied.
 */
using UnityEngine;
using Xunit;

namespace Obvera.Tests
{
    [Collection("Engine loop")]
    public class ClientSoundTests
    {
        [Theory]
        [InlineData(40, false, 50, 0.4f, 0.4f)]
        [InlineData(40, true, 25, 0f, 0.2f)]
        public void LevelsReachTheListenerAndTheBoundChannels(int master, bool muted, int music, float listener, float musicVolume)
        {
            var host = new GameObject("sound");
            try
            {
                var world = host.AddComponent<WorldAudio>();
                var source = host.AddComponent<AudioSource>();
                source.volume = .8f;
                ClientSound.Bind(source, ClientSound.Channel.Music);
                var levels = SoundOptions.Default;
                levels.master = master; levels.muted = muted; levels.music = 50;
                world.ApplySound(levels);
                levels.music = music;
                world.ApplySound(levels);
                Assert.Equal(listener, AudioListener.volume, 3);
                Assert.Equal(musicVolume, source.volume, 3);
            }
            finally { Object.DestroyImmediate(host); }
        }
    }
}
