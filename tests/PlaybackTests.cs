using System;
using System.Collections.Generic;
using Xunit;

namespace DsPlayer
{
    /// <summary>
    /// 4. Play, pause, stop / 5. Seek / 6. Step
    /// </summary>
    public class PlaybackTests
    {
        [Fact]
        public void PlayStartsTheFrontClipAndItsPositionMovesOn()
        {
            using (var host = new Host())
            {
                host.Play(Clips.Front);
                Assert.Equal(VideoPlayer.PLAYSTATE.PLAYING, host.Player.PlayState);
                Assert.Equal(3.0, host.Player.MediaLength, 1);
                double start = host.Player.PlayPosition;
                Host.Pump(300);
                Assert.True(host.Player.PlayPosition > start + 0.1);
            }
        }
    }
}
