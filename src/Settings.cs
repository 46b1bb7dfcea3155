/*
 * Holds the window's endpoint ids, latency, rate, auto-rate flag and listen volume, and
 * round-trips them through XmlSerializer. The property initializers are the defaults, and they
 * also fill any element missing from a saved file, since the serializer builds the object first.
 */
using System.IO;
using System.Xml.Serialization;

namespace AudioBridge
{
    /// <summary>
    /// The window's choices, kept as XML between runs. A missing file gives the defaults.
    /// </summary>
    public class Settings
    {
        public string InputId { get; set; }
        public string OutputId { get; set; }
        public int LatencyMs { get; set; } = 50;
        public int SampleRate { get; set; } = 48000;
        public bool AutoSampleRate { get; set; } = true;
        public float ListenVolume { get; set; } = 0.8f;

        public static Settings Load(string path)
        {
            if (!File.Exists(path))
                return new Settings();
            using (var stream = File.OpenRead(path))
                return (Settings)new XmlSerializer(typeof(Settings)).Deserialize(stream);
        }

        public void Save(string path)
        {
            // File.Create fails when the folder is missing, so the folder is created first; an
            // existing folder is left as it is.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var stream = File.Create(path))
                new XmlSerializer(typeof(Settings)).Serialize(stream, this);
        }
    }
}
