/*
 * Bridges audio between endpoints: a capture, or a loopback capture when the input is a render
 * device, writes each block into a buffer that a shared-mode WasapiOut plays, through a resampler
 * or mono-to-stereo upmix when needed. The capture callback also feeds an optional listen copy to
 * the default render device and updates a decaying input peak. A loopback on the output device
 * tracks the output peak, and a 30 ms timer publishes both. A watchdog trims a growing backlog and
 * restarts the graph after repeated overruns.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace AudioBridge
{
    public class AudioEngine
    {
        /// <summary>
        /// Invoked on a thread-pool thread every 30 ms with a level in 0..1, so WPF handlers have
        /// to marshal to the UI thread themselves.
        /// </summary>
        public Action<float> OnLevel;
        public Action<float> OnOutLevel;

        private WasapiCapture capture;
        private WasapiOut output;
        private WasapiCapture outputMeter;
        private BufferedWaveProvider buffer;
        private Timer meterTimer;
        private Timer watchdogTimer;
        private float lastLevel = 0f;
        private float lastOutLevel = 0f;
        private readonly object levelLock = new object();
        private readonly object outLevelLock = new object();
        /// <summary>
        /// Set by Stop and checked first in both capture callbacks, so blocks that still arrive
        /// during teardown are dropped.
        /// </summary>
        private volatile bool stopping = false;
        /// <summary>
        /// Net count of watchdog checks that found a backlog; each clean check takes one off.
        /// </summary>
        private int overflowCount = 0;
        /// <summary>
        /// Kept so Stop can unsubscribe the same delegate instance it attached.
        /// </summary>
        private EventHandler<WaveInEventArgs> dataAvailableHandler;
        private EventHandler<WaveInEventArgs> meterDataHandler;

        public bool IsRunning { get; private set; } = false;
        public bool ListenEnabled { get { return listenEnabled; } }

        private BufferedWaveProvider listenBuffer;
        private WasapiOut listenOutput;
        private MMDevice listenDevice;
        private volatile bool listenEnabled = false;
        private float listenVolume = 0.8f;
        private VolumeSampleProvider listenVolumeProvider;
        /// <summary>
        /// Start's arguments are kept in these fields so the watchdog can restart with them and
        /// SetOutputLatency can rebuild the output stage.
        /// </summary>
        private MMDevice currentInput;
        private MMDevice currentOutput;
        private int currentLatencyMs;
        private int currentSampleRate;
        private bool currentAutoSampleRate;

        /// <summary>
        /// Returns the absolute peak of all samples in the block, interleaved channels included,
        /// times 1.8 and capped at 1: a peak of 0.5 gives 0.9, and a peak of 0.6 gives 1.08,
        /// clamped to 1. Float data is read as 4-byte singles; 16- and 32-bit integers are scaled
        /// by their full range.
        /// </summary>
        private static float ComputeLevel(byte[] buffer, int bytesRecorded, WaveFormat format)
        {
            float max = 0;
            int bytesPerSample = format.BitsPerSample / 8;

            if (format.Encoding == WaveFormatEncoding.IeeeFloat)
            {
                int samples = bytesRecorded / 4;
                for (int i = 0; i < samples; i++)
                {
                    float val = Math.Abs(BitConverter.ToSingle(buffer, i * 4));
                    if (val > max) max = val;
                }
            }
            else
            {
                int samples = bytesRecorded / bytesPerSample;
                for (int i = 0; i < samples; i++)
                {
                    float val;
                    if (bytesPerSample == 2)
                        val = BitConverter.ToInt16(buffer, i * 2) / 32768f;
                    else if (bytesPerSample == 4)
                        val = BitConverter.ToInt32(buffer, i * 4) / 2147483648f;
                    else
                        val = 0f;
                    float abs = Math.Abs(val);
                    if (abs > max) max = abs;
                }
            }
            float result = max * 1.8f;
            if (result > 1f) result = 1f;
            return result;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Start(MMDevice input, MMDevice outputDevice, int latencyMs, int sampleRate, bool autoSampleRate)
        {
            // Restarting always tears down the previous graph first, so Start can be called again,
            // including from the watchdog. The methods that touch the graph hold the engine's lock, so
            // the watchdog's restart on a pool thread never interleaves with a call from the window.
            Stop();
            stopping = false;
            overflowCount = 0;

            currentInput = input;
            currentOutput = outputDevice;
            currentLatencyMs = latencyMs;
            currentSampleRate = sampleRate;
            currentAutoSampleRate = autoSampleRate;

            bool isLoopback = input.DataFlow == DataFlow.Render;
            capture = isLoopback ? new WasapiLoopbackCapture(input) : new WasapiCapture(input);

            var sourceFormat = capture.WaveFormat;
            buffer = new BufferedWaveProvider(sourceFormat) { DiscardOnBufferOverflow = true };

            dataAvailableHandler = (sender, e) =>
            {
                if (stopping) return;
                buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);

                if (listenEnabled)
                {
                    listenBuffer?.AddSamples(e.Buffer, 0, e.BytesRecorded);
                }

                float current = ComputeLevel(e.Buffer, e.BytesRecorded, sourceFormat);
                lock (levelLock)
                {
                    // Peak hold with decay per block: after a peak of 1.0, silent blocks give 0.8,
                    // 0.64, 0.512, so the fall rate follows the capture block rate, not wall time.
                    lastLevel = Math.Max(current, lastLevel * 0.8f);
                }
            };
            capture.DataAvailable += dataAvailableHandler;
            capture.StartRecording();

            ISampleProvider finalProvider = buffer.ToSampleProvider();
            // With autoSampleRate the capture rate is kept and no resampler is added; otherwise,
            // for example with a 48000 Hz capture and 44100 requested, a WDL resampler converts to
            // 44100.
            int actualSampleRate = autoSampleRate ? sourceFormat.SampleRate : sampleRate;

            if (sourceFormat.SampleRate != actualSampleRate)
                finalProvider = new WdlResamplingSampleProvider(finalProvider, actualSampleRate);

            // Upmixing only a mono source when the device mix is stereo; other mismatches go to
            // WasapiOut unchanged.
            if (finalProvider.WaveFormat.Channels == 1 &&
                outputDevice.AudioClient.MixFormat.Channels == 2)
                finalProvider = new MonoToStereoSampleProvider(finalProvider);

            output = new WasapiOut(outputDevice, AudioClientShareMode.Shared, useEventSync: true, latency: latencyMs);
            output.Init(finalProvider);
            output.Play();

            // Для вывода - loopback на выходном устройстве, чтобы замерить амплитуду того, что реально слышно
            if (outputDevice.DataFlow == DataFlow.Render)
            {
                try
                {
                    outputMeter = new WasapiLoopbackCapture(outputDevice);
                    var meterFormat = outputMeter.WaveFormat;
                    meterDataHandler = (sender, e) =>
                    {
                        if (stopping) return;
                        float current = ComputeLevel(e.Buffer, e.BytesRecorded, meterFormat);
                        lock (outLevelLock)
                        {
                            lastOutLevel = Math.Max(current, lastOutLevel * 0.8f);
                        }
                    };
                    outputMeter.DataAvailable += meterDataHandler;
                    outputMeter.StartRecording();
                }
                catch
                {
                    // If the loopback can't start, no output meter exists and the output level
                    // stays at the 0 that Stop left.
                    outputMeter = null;
                }
            }

            meterTimer = new Timer(_ =>
            {
                float inputLevel, outputLevel;
                lock (levelLock) inputLevel = lastLevel;
                // The 0.6 power lifts quiet levels: 0.1 becomes about 0.25 and 0.5 about 0.66,
                // while 0 and 1 stay put.
                OnLevel?.Invoke((float)Math.Pow(inputLevel, 0.6));
                lock (outLevelLock) outputLevel = lastOutLevel;
                OnOutLevel?.Invoke((float)Math.Pow(outputLevel, 0.6));
            }, null, 0, 30);

            // First check after one second, then every 500 ms.
            watchdogTimer = new Timer(WatchdogCheck, null, 1000, 500);
            IsRunning = true;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void WatchdogCheck(object state)
        {
            if (stopping) return;
            var buf = buffer;
            if (buf == null) return;

            // More than 200 ms of unplayed audio means capture is running ahead of output;
            // clearing the buffer drops that backlog so latency doesn't keep growing.
            if (buf.BufferedDuration.TotalMilliseconds > 200)
            {
                buf.ClearBuffer();
                overflowCount++;
                // A restart needs a net excess of 11 overflowing checks, for example about 5.5
                // seconds of back-to-back overruns. The lock is re-entrant, so this thread can
                // call Start, which resets the count. A restart ends listening, because Stop calls
                // StopListen and Start doesn't resume it.
                if (overflowCount > 10)
                {
                    var input = currentInput;
                    var output = currentOutput;
                    if (input != null && output != null)
                        Start(input, output, currentLatencyMs, currentSampleRate, currentAutoSampleRate);
                }
            }
            else if (overflowCount > 0)
            {
                overflowCount--;
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void StartListen()
        {
            // Needs a running capture, because the listen buffer takes the capture's format; a
            // second call while listening does nothing.
            if (listenEnabled) return;
            if (capture == null) 
                return;

            try
            {
                using (var enumerator = new MMDeviceEnumerator())
                {
                    // The listen copy goes to whatever default multimedia render endpoint exists
                    // at the time of the call, regardless of the bridge's output.
                    listenDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                }

                var format = capture.WaveFormat;
                listenBuffer = new BufferedWaveProvider(format) { DiscardOnBufferOverflow = true };
                listenVolumeProvider = new VolumeSampleProvider(listenBuffer.ToSampleProvider()) { Volume = listenVolume };
                listenOutput = new WasapiOut(listenDevice, AudioClientShareMode.Shared, useEventSync: true, latency: 1);
                listenOutput.Init(listenVolumeProvider);
                listenOutput.Play();

                // Set only after playback starts, so the capture callback feeds listenBuffer only
                // once it is fully set up.
                listenEnabled = true;
            }
            catch
            {
                // Any failure rolls back the partial setup.
                StopListen();
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SetOutputLatency(int latencyMs)
        {
            // Does nothing unless the bridge is running; capture, buffer, meters and listen output
            // keep going while only the output stage is rebuilt.
            if (!IsRunning || output == null || buffer == null || currentOutput == null) return;
            currentLatencyMs = latencyMs;
            output.Stop();
            output.Dispose();

            // Rebuilds the same resample and upmix chain as Start, so the two must change
            // together.
            ISampleProvider finalProvider = buffer.ToSampleProvider();
            int actualSampleRate = currentAutoSampleRate ? capture.WaveFormat.SampleRate : currentSampleRate;
            if (capture.WaveFormat.SampleRate != actualSampleRate)
                finalProvider = new WdlResamplingSampleProvider(finalProvider, actualSampleRate);

            if (finalProvider.WaveFormat.Channels == 1 &&
                currentOutput.AudioClient.MixFormat.Channels == 2)
                finalProvider = new MonoToStereoSampleProvider(finalProvider);

            output = new WasapiOut(currentOutput, AudioClientShareMode.Shared, useEventSync: true, latency: latencyMs);
            output.Init(finalProvider);
            output.Play();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void StopListen()
        {
            // The flag is cleared first so the capture callback stops writing to the listen buffer
            // before it is dropped; each later step tolerates missing parts, so calling this when
            // not listening does nothing.
            listenEnabled = false;
            listenOutput?.Stop();
            listenOutput?.Dispose();
            listenOutput = null;
            listenBuffer = null;
            listenVolumeProvider = null;
            listenDevice?.Dispose();
            listenDevice = null;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SetListenVolume(float volume)
        {
            // Clamped to 0..1, so 1.5 becomes 1; the stored value also sets the volume of the next
            // StartListen.
            if (volume < 0f) volume = 0f;
            if (volume > 1f) volume = 1f;
            listenVolume = volume;
            if (listenVolumeProvider != null)
            {
                listenVolumeProvider.Volume = listenVolume;
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Stop()
        {
            // Raising stopping first makes late capture blocks be ignored; the timers go next so
            // no new meter tick or watchdog restart is scheduled during teardown.
            stopping = true;
            // Any exception during teardown is swallowed, so Stop doesn't throw to Start or other
            // callers.
            try
            {
                meterTimer?.Dispose();
                meterTimer = null;
                watchdogTimer?.Dispose();
                watchdogTimer = null;

                StopListen();

                if (capture != null)
                {
                    if (dataAvailableHandler != null)
                        capture.DataAvailable -= dataAvailableHandler;
                    capture.StopRecording();
                    capture.Dispose();
                    capture = null;
                }
                dataAvailableHandler = null;

                if (outputMeter != null)
                {
                    if (meterDataHandler != null)
                        outputMeter.DataAvailable -= meterDataHandler;
                    outputMeter.StopRecording();
                    outputMeter.Dispose();
                    outputMeter = null;
                }
                meterDataHandler = null;

                output?.Stop();
                output?.Dispose();
                output = null;

                buffer = null;

                // Levels are zeroed so the next Start's meters begin from silence.
                lock (levelLock) lastLevel = 0f;
                lock (outLevelLock) lastOutLevel = 0f;
                IsRunning = false;
            }
            catch { }
        }
    }
}
