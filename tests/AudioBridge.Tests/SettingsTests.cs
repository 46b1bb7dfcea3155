/*
 * Round-trips a Settings through a random folder under the temp path. The unwritten path first
 * gives the default latency of 50, and then a value different from the default for each property
 * must load back unchanged. The folder is deleted before the assertions, so it is cleaned up even
 * when one of them fails.
 */
using System.IO;
using Xunit;

namespace AudioBridge.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void Save_ThenLoad_GivesTheChoicesBack_AndAMissingFileGivesTheDefaults()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "settings.xml");
            Assert.Equal(50, Settings.Load(path).LatencyMs);

            new Settings { InputId = "in", OutputId = "out", LatencyMs = 20, SampleRate = 44100, AutoSampleRate = false, ListenVolume = 0.3f }.Save(path);
            var loaded = Settings.Load(path);
            Directory.Delete(Path.GetDirectoryName(path), true);

            Assert.Equal(("in", "out", 20, 44100, false, 0.3f),
                (loaded.InputId, loaded.OutputId, loaded.LatencyMs, loaded.SampleRate, loaded.AutoSampleRate, loaded.ListenVolume));
        }
    }
}
