// Stand-in for Windows' audio endpoints, which NAudio.Wasapi reaches through COM: only the tests use it,
// on Linux. A fixed set of endpoints is held in memory. A WasapiOut plays on an endpoint at the pace of
// real time, converted to the endpoint's mix format, and hands each block to every capture open on that
// endpoint: a loopback capture of a render endpoint hears what plays there, and the microphone hears
// what is played into it. Outputs on one endpoint are not mixed. Only the members that the callers use.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture }

    public enum Role { Multimedia = 1 }

    [Flags]
    public enum DeviceState { Active = 1 }

    public enum AudioClientShareMode { Shared }

    public class AudioClient
    {
        public WaveFormat MixFormat { get; internal set; }
    }

    public class MMDevice : IDisposable
    {
        // The first render endpoint is the default one. Mix formats are extensible, holding float samples.
        internal static readonly MMDevice[] Endpoints =
        {
            new MMDevice("{0.0.0.00000000}.speakers", "Speakers", DataFlow.Render, new WaveFormatExtensible(48000, 32, 2)),
            new MMDevice("{0.0.0.00000000}.surround", "Surround", DataFlow.Render, new WaveFormatExtensible(48000, 32, 6)),
            new MMDevice("{0.0.0.00000000}.headphones", "Headphones", DataFlow.Render, new WaveFormatExtensible(48000, 32, 2)),
            new MMDevice("{0.0.1.00000000}.microphone", "Microphone", DataFlow.Capture, new WaveFormatExtensible(44100, 32, 1)),
        };

        internal readonly List<WasapiCapture> Captures = new List<WasapiCapture>();

        private MMDevice(string id, string friendlyName, DataFlow dataFlow, WaveFormat mixFormat)
        {
            ID = id;
            FriendlyName = friendlyName;
            DataFlow = dataFlow;
            AudioClient = new AudioClient { MixFormat = mixFormat };
        }

        public string ID { get; }
        public string FriendlyName { get; }
        public DataFlow DataFlow { get; }
        public AudioClient AudioClient { get; }

        internal void Hand(byte[] data, int count)
        {
            WasapiCapture[] open;
            lock (Captures) open = Captures.ToArray();
            foreach (var capture in open)
                capture.Hand(data, count);
        }

        // The endpoints are shared, so releasing one reference leaves them in place.
        public void Dispose() { }
    }

    public class MMDeviceEnumerator : IDisposable
    {
        public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask)
        {
            return Array.FindAll(MMDevice.Endpoints, device => device.DataFlow == dataFlow);
        }

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            return Array.Find(MMDevice.Endpoints, device => device.DataFlow == dataFlow);
        }

        public void Dispose() { }
    }

    public class WasapiCapture : IWaveIn
    {
        private readonly MMDevice device;

        public WasapiCapture(MMDevice captureDevice)
        {
            device = captureDevice;
            // As in NAudio, the capture reports the plain form of the extensible mix format.
            WaveFormat = captureDevice.AudioClient.MixFormat.AsStandardWaveFormat();
        }

        public WaveFormat WaveFormat { get; set; }
        public event EventHandler<WaveInEventArgs> DataAvailable;
        public event EventHandler<StoppedEventArgs> RecordingStopped;

        internal void Hand(byte[] data, int count)
        {
            DataAvailable?.Invoke(this, new WaveInEventArgs(data, count));
        }

        public void StartRecording()
        {
            lock (device.Captures) device.Captures.Add(this);
        }

        public void StopRecording()
        {
            bool wasRecording;
            lock (device.Captures) wasRecording = device.Captures.Remove(this);
            if (wasRecording)
                RecordingStopped?.Invoke(this, new StoppedEventArgs());
        }

        public void Dispose()
        {
            StopRecording();
        }
    }
}

namespace NAudio.Wave
{
    using NAudio.CoreAudioApi;

    public class WasapiLoopbackCapture : WasapiCapture
    {
        public WasapiLoopbackCapture(MMDevice captureDevice) : base(captureDevice) { }
    }

    public class WasapiOut : IWavePlayer
    {
        private readonly MMDevice device;
        private readonly int latencyMs;
        private VolumeSampleProvider source;
        private Thread thread;
        private volatile PlaybackState playbackState;

        public WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency)
        {
            this.device = device;
            latencyMs = Math.Max(latency, 10);
        }

        public WaveFormat OutputWaveFormat { get; private set; }
        public PlaybackState PlaybackState => playbackState;
        public event EventHandler<StoppedEventArgs> PlaybackStopped;

        public float Volume
        {
            get { return source.Volume; }
            set { source.Volume = value; }
        }

        public void Init(IWaveProvider waveProvider)
        {
            OutputWaveFormat = device.AudioClient.MixFormat;
            var samples = waveProvider.ToSampleProvider();
            if (samples.WaveFormat.SampleRate != OutputWaveFormat.SampleRate)
                samples = new WdlResamplingSampleProvider(samples, OutputWaveFormat.SampleRate);
            // Mono fills every channel; a wider source keeps its first channels.
            if (samples.WaveFormat.Channels != OutputWaveFormat.Channels)
                samples = new MultiplexingSampleProvider(new[] { samples }, OutputWaveFormat.Channels);
            source = new VolumeSampleProvider(samples);
        }

        public void Play()
        {
            if (playbackState == PlaybackState.Playing)
                return;
            playbackState = PlaybackState.Playing;
            thread = new Thread(PlayBlocks) { IsBackground = true };
            thread.Start();
        }

        private void PlayBlocks()
        {
            int sampleRate = OutputWaveFormat.SampleRate;
            int frames = sampleRate * latencyMs / 1000;
            var block = new float[frames * OutputWaveFormat.Channels];
            var bytes = new byte[block.Length * 4];
            var clock = Stopwatch.StartNew();
            long framesPlayed = 0;
            while (playbackState == PlaybackState.Playing)
            {
                int read = source.Read(block, 0, block.Length);
                if (read == 0)
                    break;
                Buffer.BlockCopy(block, 0, bytes, 0, read * 4);
                device.Hand(bytes, read * 4);
                framesPlayed += read / OutputWaveFormat.Channels;
                long aheadMs = framesPlayed * 1000 / sampleRate - clock.ElapsedMilliseconds;
                if (aheadMs > 0)
                    Thread.Sleep((int)aheadMs);
            }
            playbackState = PlaybackState.Stopped;
            PlaybackStopped?.Invoke(this, new StoppedEventArgs());
        }

        public void Pause()
        {
            Stop();
        }

        public void Stop()
        {
            playbackState = PlaybackState.Stopped;
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join();
            thread = null;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
