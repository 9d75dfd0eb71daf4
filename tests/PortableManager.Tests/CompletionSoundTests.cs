/*
 * Checks that CompletionSoundService plays its sound at most once per operation id, skips
 * completions that do not qualify, and exposes the player's error. A fake player records every
 * path it plays, or fails on demand. The service reads its settings from a temporary config file
 * with the sound on and a minimum count of 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PortableManager.App.Infrastructure;
using Xunit;

namespace PortableManager.Tests
{
    public class CompletionSoundTests
    {
        /// <summary>
        /// Records played paths, or returns false with LastError set when Fail is on.
        /// </summary>
        sealed class Player : ICompletionSoundPlayer
        {
            public readonly List<string> Played = new List<string>();
            public bool Fail;
            public string LastError { get; private set; }
            public bool Play(string path) { if (Fail) { LastError = "no device"; return false; } Played.Add(path); return true; }
            public void Dispose() { }
        }

        [Fact]
        public void PlaysOncePerRunOnlyAboveTheMinimumAndReportsAFailure()
        {
            string config = Path.Combine(Path.GetTempPath(), "pm-sound-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(config, "{\"Settings\":{\"CompletionSound\":1,\"CompletionSoundMinCount\":1},\"Apps\":[]}");
            try
            {
                var repository = new ConfigRepository(config);
                repository.Load();
                var player = new Player();
                using (var sound = new CompletionSoundService(repository, player, "done.wav"))
                {
                    // Five completions, including the same id check:2 reported twice, must produce
                    // exactly two plays.
                    sound.OperationCompleted("check:1", CompletionKind.VersionCheck, 12, 9, false, false);
                    sound.OperationCompleted("check:2", CompletionKind.VersionCheck, 12, 10, false, false);
                    sound.OperationCompleted("check:2", CompletionKind.VersionCheck, 12, 10, false, false);
                    sound.OperationCompleted("update:3", CompletionKind.Update, 5, 5, true, false);
                    sound.OperationCompleted("update:4", CompletionKind.ForcedUpdate, 6, 5, false, false);
                    Assert.Equal(2, player.Played.Count);
                    // From here Play fails, and the service must surface the player's error text.
                    player.Fail = true;
                    sound.OperationCompleted("update:5", CompletionKind.Update, 6, 6, false, false);
                    Assert.Equal("no device", sound.LastError);
                }
            }
            finally { File.Delete(config); }
        }
    }
}
