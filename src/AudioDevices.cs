using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace AX;

/// <summary>
/// 오디오 장치를 고르고, 기본 장치가 바뀌거나 장치가 켜지면 알린다.
/// </summary>
public static class AudioDevices
{
    private static readonly MMDeviceEnumerator Enumerator = new();
    private static readonly Notifications Client = new();

    static AudioDevices() => Enumerator.RegisterEndpointNotificationCallback(Client);

    /// <summary>그 방향의 기본 장치가 바뀌었다.</summary>
    public static event Action<DataFlow>? DefaultChanged;

    /// <summary>장치가 켜졌다(꽂혔다). 장치 ID 를 넘긴다.</summary>
    public static event Action<string>? DeviceArrived;

    /// <summary>고른 장치가 있고 켜져 있으면 그것, 아니면 그 방향의 기본 장치, 그것도 없으면 null.</summary>
    public static MMDevice? Resolve(string? deviceId, DataFlow flow)
    {
        if (!string.IsNullOrEmpty(deviceId))
        {
            try
            {
                var device = Enumerator.GetDevice(deviceId);
                if (device.State == DeviceState.Active && device.DataFlow == flow) return device;
                device.Dispose();
            }
            catch (COMException) { }
        }
        try { return Enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia); }
        catch (COMException) { return null; }
    }

    private sealed class Notifications : IMMNotificationClient
    {
        public void OnDeviceStateChanged(string deviceId, DeviceState newState)
        {
            if (newState == DeviceState.Active) DeviceArrived?.Invoke(deviceId);
        }

        // Windows reports a default change once per role; the multimedia one alone is passed on.
        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
        {
            if (role == Role.Multimedia) DefaultChanged?.Invoke(flow);
        }

        public void OnDeviceAdded(string pwstrDeviceId) { }

        public void OnDeviceRemoved(string deviceId) { }

        public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }
    }
}
