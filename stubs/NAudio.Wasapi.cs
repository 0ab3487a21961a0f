// Stand-in for the part of NAudio.Wasapi that AX calls, compiled off Windows in place of the
// package, where no WASAPI devices exist. Its devices are WAV files in the folder named by the
// setting AX_AUDIO_DEVICES: render/NAME.wav are speakers that play that file in a loop,
// capture/NAME.wav are microphones. NAME is the device id, the file's format the device's format,
// and the first file by name in each folder is the default. Deleting a file unplugs that device,
// a file that appears is a device arriving, and a new first file is a default change.
using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture, All }

    public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

    public enum Role { Console, Multimedia, Communications }

    public enum AudioClientShareMode { Shared, Exclusive }

    public struct PropertyKey
    {
        public Guid formatId;
        public int propertyId;
    }

    public sealed class MMDeviceEnumerator : IDisposable
    {
        const int NotFound = unchecked((int)0x80070490);
        static readonly List<IMMNotificationClient> Clients = [];
        static Timer? _watch;
        static Dictionary<string, string[]> _seen = Snapshot();

        internal static string Folder(DataFlow flow) => Path.Combine(
            Environment.GetEnvironmentVariable("AX_AUDIO_DEVICES") ?? "", flow == DataFlow.Render ? "render" : "capture");

        internal static string[] Ids(DataFlow flow) => Directory.Exists(Folder(flow))
            ? Directory.GetFiles(Folder(flow), "*.wav").Select(f => Path.GetFileNameWithoutExtension(f)!).Order(StringComparer.Ordinal).ToArray()
            : [];

        static Dictionary<string, string[]> Snapshot() => new()
        {
            ["render"] = Ids(DataFlow.Render),
            ["capture"] = Ids(DataFlow.Capture),
        };

        public MMDevice GetDevice(string id)
        {
            foreach (var flow in new[] { DataFlow.Render, DataFlow.Capture })
                if (File.Exists(Path.Combine(Folder(flow), id + ".wav"))) return new MMDevice(id, flow);
            throw new COMException("장치가 없습니다: " + id, NotFound);
        }

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
            => Ids(dataFlow).FirstOrDefault() is { } id ? new MMDevice(id, dataFlow) : throw new COMException("기본 장치가 없습니다.", NotFound);

        /// <summary>Watches the folders every 100 ms and reports what changed to every client.</summary>
        public int RegisterEndpointNotificationCallback(IMMNotificationClient client)
        {
            lock (Clients)
            {
                Clients.Add(client);
                _watch ??= new Timer(_ => Poll(), null, 100, 100);
            }
            return 0;
        }

        static void Poll()
        {
            lock (Clients)
            {
                var now = Snapshot();
                foreach (var flow in new[] { DataFlow.Render, DataFlow.Capture })
                {
                    var key = flow == DataFlow.Render ? "render" : "capture";
                    string[] before = _seen[key], after = now[key];
                    foreach (var client in Clients)
                    {
                        foreach (var gone in before.Except(after)) client.OnDeviceStateChanged(gone, DeviceState.NotPresent);
                        foreach (var come in after.Except(before)) client.OnDeviceStateChanged(come, DeviceState.Active);
                        if (before.FirstOrDefault() != after.FirstOrDefault())
                            foreach (var role in Enum.GetValues<Role>()) client.OnDefaultDeviceChanged(flow, role, after.FirstOrDefault()!);
                    }
                }
                _seen = now;
            }
        }

        /// <summary>
        /// This does nothing in the stub, whereas NAudio's Dispose releases the COM enumerator.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class MMDevice : IDisposable
    {
        internal MMDevice(string id, DataFlow flow)
        {
            ID = id;
            DataFlow = flow;
        }

        public string ID { get; }

        public DataFlow DataFlow { get; }

        internal string Path => System.IO.Path.Combine(MMDeviceEnumerator.Folder(DataFlow), ID + ".wav");

        public DeviceState State => File.Exists(Path) ? DeviceState.Active : DeviceState.NotPresent;

        public AudioMeterInformation AudioMeterInformation => new(this);

        public void Dispose() { }
    }

    /// <summary>The peak of what the speaker plays now: the 50 ms of its looped file at this moment.</summary>
    public sealed class AudioMeterInformation
    {
        static readonly Stopwatch Playing = Stopwatch.StartNew();
        readonly MMDevice _device;

        internal AudioMeterInformation(MMDevice device) => _device = device;

        public float MasterPeakValue
        {
            get
            {
                if (_device.State != DeviceState.Active) throw new COMException("장치가 빠졌습니다.", unchecked((int)0x88890004));
                using var reader = new WaveFileReader(_device.Path);
                var format = reader.WaveFormat;
                var window = new byte[format.AverageBytesPerSecond / 20 / format.BlockAlign * format.BlockAlign];
                var at = (long)(Playing.Elapsed.TotalSeconds * format.AverageBytesPerSecond) % Math.Max(1, reader.Length);
                reader.Position = at - at % format.BlockAlign;
                return AX.AudioLevel.Peak(window, reader.Read(window, 0, window.Length), format);
            }
        }
    }

    /// <summary>
    /// Delivers the device's file, looped, in real time about 10 ms at a time, and stops with an
    /// error when the file is deleted.
    /// </summary>
    public class WasapiCapture : IWaveIn
    {
        readonly MMDevice _device;
        readonly WaveFileReader _reader;
        Thread? _thread;
        volatile bool _stop;

        public WasapiCapture(MMDevice captureDevice)
        {
            _device = captureDevice;
            _reader = new WaveFileReader(captureDevice.Path);
            WaveFormat = _reader.WaveFormat;
        }

        /// <summary>
        /// The stub ignores this and always shares the device, whereas NAudio opens it exclusively
        /// when this is set to Exclusive.
        /// </summary>
        public AudioClientShareMode ShareMode { get; set; }

        public WaveFormat WaveFormat { get; set; }

        public event EventHandler<WaveInEventArgs>? DataAvailable;

        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        public void StartRecording()
        {
            _stop = false;
            _thread = new Thread(Run) { IsBackground = true, Name = "stand-in WASAPI " + _device.ID };
            _thread.Start();
        }

        void Run()
        {
            var clock = Stopwatch.StartNew();
            var format = WaveFormat;
            var buffer = new byte[format.AverageBytesPerSecond];
            long delivered = 0;
            Exception? error = null;
            while (!_stop)
            {
                Thread.Sleep(10);
                if (_device.State != DeviceState.Active)
                {
                    error = new COMException("장치가 빠졌습니다: " + _device.ID, unchecked((int)0x88890004));
                    break;
                }
                var due = (long)(clock.Elapsed.TotalSeconds * format.AverageBytesPerSecond);
                var count = (int)Math.Min(buffer.Length, due - delivered);
                count -= count % format.BlockAlign;
                var filled = 0;
                while (filled < count)
                {
                    var read = _reader.Read(buffer, filled, count - filled);
                    if (read == 0) _reader.Position = 0;
                    filled += read;
                }
                delivered += count;
                if (count > 0) DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, count));
            }
            RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
        }

        /// <summary>
        /// This waits for the capture thread to end, so RecordingStopped has fired before it
        /// returns. NAudio's StopRecording only asks for a stop, and the event comes later.
        /// </summary>
        public void StopRecording()
        {
            _stop = true;
            var thread = _thread;
            if (thread != null && thread != Thread.CurrentThread) thread.Join();
        }

        public void Dispose()
        {
            StopRecording();
            _reader.Dispose();
        }
    }
}

namespace NAudio.CoreAudioApi.Interfaces
{
    public interface IMMNotificationClient
    {
        void OnDeviceStateChanged(string deviceId, DeviceState newState);

        void OnDeviceAdded(string pwstrDeviceId);

        void OnDeviceRemoved(string deviceId);

        void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId);

        void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key);
    }
}

namespace NAudio.Wave
{
    /// <summary>Captures what a speaker plays: its file, as WasapiCapture does for a microphone.</summary>
    public class WasapiLoopbackCapture : NAudio.CoreAudioApi.WasapiCapture
    {
        public WasapiLoopbackCapture() : this(new NAudio.CoreAudioApi.MMDeviceEnumerator().GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia)) { }

        public WasapiLoopbackCapture(NAudio.CoreAudioApi.MMDevice captureDevice) : base(captureDevice) { }
    }
}
