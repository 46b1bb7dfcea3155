/*
 * Lists the active audio endpoints for choosing a source and a destination, restores the last
 * saved choices, and drives one AudioEngine from the window's controls. Start toggles the engine,
 * while the latency box, the Listen box and the volume slider pass each change to it at once. The
 * engine's level callbacks are moved onto the UI thread through the Dispatcher. StopEngineAndSave
 * stops the engine and writes the current control state back to the same settings file.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NAudio.CoreAudioApi;

namespace AudioBridge
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The file lives in an AudioBridge folder under the user's roaming application data, and
        /// Settings.Save creates that folder when it is missing.
        /// </summary>
        private static readonly string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AudioBridge", "settings.xml");

        private readonly AudioEngine engine = new AudioEngine();
        /// <summary>
        /// Field initializers run before the constructor body, so the saved choices are already
        /// loaded when the controls are filled below.
        /// </summary>
        private readonly Settings settings = Settings.Load(SettingsPath);

        public MainWindow()
        {
            InitializeComponent();

            using (var enumerator = new MMDeviceEnumerator())
            {
                // A render endpoint as input is captured by loopback, so both kinds are offered.
                var render = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();
                InputBox.ItemsSource = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                    .Concat(render).ToList();
                // Only render endpoints can play, so the output list leaves out capture endpoints.
                OutputBox.ItemsSource = render;
            }
            // Latencies are in milliseconds and rates in hertz; the saved int values are selected
            // by equality with these boxed items.
            LatencyBox.ItemsSource = new[] { 10, 20, 50, 100, 200 };
            RateBox.ItemsSource = new[] { 44100, 48000, 96000 };

            // Endpoints saved earlier but no longer present stay unselected.
            InputBox.SelectedValue = settings.InputId;
            OutputBox.SelectedValue = settings.OutputId;
            LatencyBox.SelectedItem = settings.LatencyMs;
            RateBox.SelectedItem = settings.SampleRate;
            AutoBox.IsChecked = settings.AutoSampleRate;
            ListenVolumeSlider.Value = settings.ListenVolume;
            // The engine also gets the volume here because the slider raises ValueChanged only
            // when its value actually changes.
            engine.SetListenVolume(settings.ListenVolume);

            // The engine reports levels on a thread-pool thread.
            engine.OnLevel = level => Dispatcher.BeginInvoke(new Action(() => InputMeter.Value = level));
            engine.OnOutLevel = level => Dispatcher.BeginInvoke(new Action(() => OutputMeter.Value = level));
        }

        /// <summary>
        /// When the engine is stopped, Start runs only if both boxes hold an MMDevice; otherwise
        /// nothing happens and the caption stays Start.
        /// </summary>
        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            if (engine.IsRunning)
            {
                engine.Stop();
            }
            else if (InputBox.SelectedItem is MMDevice input && OutputBox.SelectedItem is MMDevice output)
            {
                engine.Start(input, output, (int)LatencyBox.SelectedItem, (int)RateBox.SelectedItem, AutoBox.IsChecked == true);
                // Start stops monitoring, so a checked Listen box is applied again.
                if (ListenBox.IsChecked == true)
                    engine.StartListen();
            }
            // The caption is read from IsRunning after the call, so it follows whatever the engine
            // ended up doing.
            StartButton.Content = engine.IsRunning ? "Stop" : "Start";
        }

        private void LatencyBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The pattern match skips a cleared selection, which would give null rather than an
            // int.
            if (LatencyBox.SelectedItem is int latencyMs)
                engine.SetOutputLatency(latencyMs);
        }

        private void ListenBox_Changed(object sender, RoutedEventArgs e)
        {
            // A null IsChecked counts as unchecked and stops monitoring.
            if (ListenBox.IsChecked == true)
                engine.StartListen();
            else
                engine.StopListen();
        }

        private void ListenVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            engine.SetListenVolume((float)e.NewValue);
        }

        public void StopEngineAndSave()
        {
            engine.Stop();
            // An empty selection saves a null id; XmlSerializer leaves the element out, so it
            // loads back as null and nothing is selected.
            settings.InputId = (string)InputBox.SelectedValue;
            settings.OutputId = (string)OutputBox.SelectedValue;
            settings.LatencyMs = (int)LatencyBox.SelectedItem;
            settings.SampleRate = (int)RateBox.SelectedItem;
            // An indeterminate check box is saved as false.
            settings.AutoSampleRate = AutoBox.IsChecked == true;
            settings.ListenVolume = (float)ListenVolumeSlider.Value;
            settings.Save(SettingsPath);
        }
    }
}
