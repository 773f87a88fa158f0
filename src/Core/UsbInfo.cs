namespace Portside.Core;

public sealed class UsbInfo
{
    /// <summary>
    /// What the recorders file as one device. A device with a serial and a device without one are
    /// matched apart, as the plug-in recorder draws that line, and a device with a serial keeps
    /// its history across every port, hub and kind of connection it is plugged into.
    /// </summary>
    public string Key => HasSerial ? $"{Vid}:{Pid}:{Serial}" : $"{Vid}:{Pid}";
    /// <summary>
    /// Key depends on HasSerial, so it must be set together with Serial.
    /// </summary>
    public bool HasSerial;
    public string InstanceId = "";
    public string Vid = "", Pid = "", Serial = "";
    public string Name = "";
    public string Vendor = "";
    public string Kind = Portside.Core.Kind.Other;
    public string Functions = "";
    public string Detail = "";
    public string Port = "", Hub = "", Speed = "";
    public bool Present;
    public List<Vol> Volumes = new();
    public long? FirstInstallTs;
    public long? ArrivalTs, RemovalTs;
}
