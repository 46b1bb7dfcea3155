/*
 * Drives AudioEngine end to end on the endpoints found by MMDeviceEnumerator. Each test plays a
 * sine tone into a source endpoint, starts the engine toward another endpoint, and checks the peak
 * or block count that a loopback capture hears there. xUnit makes a new instance for each test and
 * then calls Dispose, which stops the engine and every tone player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Xunit;

namespace AudioBridge.Tests
{
    // The engine on the endpoints of the stand-in in stubs/: a test plays a tone into the source
    // endpoint and hears, by loopback, the endpoint that should play it.
    public class AudioEngineTests : IDisposable
    {
        private readonly AudioEngine engine = new AudioEngine();
        /// <summary>
        /// Every player a test starts is kept here so that Dispose can stop its playback thread.
        /// </summary>
        private readonly List<WasapiOut> players = new List<WasapiOut>();
        private readonly MMDevice speakers;
        private readonly MMDevice headphones;
        private readonly MMDevice surround;
        private readonly MMDevice microphone;

        public AudioEngineTests()
        {
            using (var enumerator = new MMDeviceEnumerator())
            {
                speakers = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                headphones = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).Last();
                // Single throws unless exactly one render endpoint has six channels, so the tests
                // depend on that set of endpoints.
                surround = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).Single(device => device.AudioClient.MixFormat.Channels == 6);
                microphone = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).Single();
            }
        }

        public void Dispose()
        {
            engine.Stop();
            players.ForEach(player => player.Dispose());
        }

        private void PlayTone(MMDevice endpoint, float gain)
        {
            var player = new WasapiOut(endpoint, AudioClientShareMode.Shared, true, 20);
            // A mono sine at the endpoint's own rate, with Gain as its peak, so a gain of 0.25
            // should be heard as about 0.25 wherever it is bridged.
            player.Init(new SignalGenerator(endpoint.AudioClient.MixFormat.SampleRate, 1) { Gain = gain });
            player.Play();
            players.Add(player);
        }

        // Awaited, not slept: the engine's meter timer needs a free thread-pool thread.
        // After a pause to settle, the peak heard on the endpoint over 300 ms and how many blocks came.
        private static async Task<(float Peak, int Blocks)> Hear(MMDevice endpoint)
        {
            // The pause gives the engine time to fill its buffers before anything is measured.
            await Task.Delay(200);
            float peak = 0;
            int blocks = 0;
            using (var capture = new WasapiLoopbackCapture(endpoint))
            {
                capture.DataAvailable += (sender, e) =>
                {
                    blocks++;
                    // Samples are 32-bit floats, 4 bytes each, and the bound stops before a
                    // trailing partial sample.
                    for (int i = 0; i + 4 <= e.BytesRecorded; i += 4)
                        peak = Math.Max(peak, Math.Abs(BitConverter.ToSingle(e.Buffer, i)));
                };
                capture.StartRecording();
                await Task.Delay(300);
            }
            // The capture has been disposed by this point, so no handler is still updating peak or
            // blocks.
            return (peak, blocks);
        }

        [Fact]
        public async Task Bridge_PlaysTheLoopbackOfOneEndpointOnAnother_UntilStopped()
        {
            PlayTone(speakers, 0.25f);
            engine.Start(speakers, headphones, 50, 48000, true);
            Assert.InRange((await Hear(headphones)).Peak, 0.23f, 0.27f);

            engine.Stop();
            Assert.False(engine.IsRunning);
            // The tone still plays on speakers, so zero blocks on headphones shows the engine
            // stopped sending to them.
            Assert.Equal(0, (await Hear(headphones)).Blocks);
        }

        [Fact]
        public async Task MonoMicrophone_AtAnotherFixedRate_IsResampledAndUpmixed()
        {
            PlayTone(microphone, 0.25f);
            // The microphone is 44100 Hz mono, while the engine is fixed at 48000 with auto off.
            engine.Start(microphone, headphones, 50, 48000, false);
            Assert.InRange((await Hear(headphones)).Peak, 0.23f, 0.27f);

            // A six-channel source is not upmixed: the stereo endpoint takes it as it is.
            PlayTone(surround, 0.25f);
            // Start is called again while the engine is running, and the test expects the new
            // source to be what plays.
            engine.Start(surround, headphones, 50, 48000, false);
            Assert.InRange((await Hear(headphones)).Peak, 0.23f, 0.27f);
        }

        [Fact]
        public async Task OutputLatency_ChangedWhileRunning_KeepsPlaying()
        {
            PlayTone(surround, 0.25f);
            engine.Start(surround, headphones, 100, 48000, true);
            // Latency drops from 100 to 20 ms while running, and playback must carry on.
            engine.SetOutputLatency(20);
            Assert.True(engine.IsRunning);
            Assert.InRange((await Hear(headphones)).Peak, 0.23f, 0.27f);
        }

        [Fact]
        public async Task LevelMeters_ReportTheToneOnTheMeterScale()
        {
            float input = 0, output = 0;
            engine.OnLevel = level => input = Math.Max(input, level);
            engine.OnOutLevel = level => output = Math.Max(output, level);
            PlayTone(speakers, 0.25f);
            engine.Start(speakers, headphones, 50, 48000, true);
            await Task.Delay(500);

            // A peak of 0.25 reads 0.45, shown as 0.45^0.6.
            float expected = (float)Math.Pow(0.45, 0.6);
            // Math.Pow(0.45, 0.6) is about 0.619, so both meters must read between about 0.599 and
            // 0.639.
            Assert.InRange(input, expected - 0.02f, expected + 0.02f);
            Assert.InRange(output, expected - 0.02f, expected + 0.02f);
        }

        [Fact]
        public async Task Listen_PlaysTheInputOnTheDefaultEndpoint_AtItsVolume()
        {
            engine.StartListen();
            // Listening before Start must leave monitoring off.
            Assert.False(engine.ListenEnabled);

            PlayTone(microphone, 0.5f);
            engine.Start(microphone, headphones, 50, 48000, true);
            engine.SetListenVolume(1f);
            engine.StartListen();
            // Listen plays on the default render endpoint, which is speakers, so a tone with gain
            // 0.5 at volume 1 peaks near 0.5.
            Assert.InRange((await Hear(speakers)).Peak, 0.47f, 0.53f);

            engine.SetListenVolume(0.5f);
            // Halving the volume halves the peak, from 0.5 to 0.25.
            Assert.InRange((await Hear(speakers)).Peak, 0.23f, 0.27f);

            engine.StopListen();
            Assert.Equal(0, (await Hear(speakers)).Blocks);
        }
    }
}
