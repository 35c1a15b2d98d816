using System.Net.Sockets;

namespace CymeDor.Utility;

/// <summary>
/// Asks an NTP server (UDP port 123, RFC 4330 client mode) for the current time.
/// </summary>
public class NTPClient
{
    private static readonly DateTime NtpEpoch = new(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private readonly string _server;
    private readonly byte[] _data = new byte[48];

    public NTPClient(string server)
    {
        _server = server;
    }

    public _LeapIndicator LeapIndicator => (_LeapIndicator)(_data[0] >> 6);

    public _Mode Mode => (_data[0] & 0x7) switch { 1 => _Mode.SymmetricActive, 2 => _Mode.SymmetricPassive, 3 => _Mode.Client, 4 => _Mode.Server, 5 => _Mode.Broadcast, _ => _Mode.Unknown };

    public _Stratum Stratum => _data[1] switch { 0 => _Stratum.Unspecified, 1 => _Stratum.PrimaryReference, <= 15 => _Stratum.SecondaryReference, _ => _Stratum.Reserved };

    /// <summary>The server's transmit time.</summary>
    public DateTime TransmitTimestamp { get; private set; }

    /// <summary>The server's time in whole seconds since 1970-01-01 UTC.</summary>
    public long EpochTime => (long)(TransmitTimestamp - DateTime.UnixEpoch).TotalSeconds;

    /// <summary>
    /// Queries the server (5 s timeout). Setting the machine's clock is not done by this program,
    /// so updateSystemTime is ignored.
    /// </summary>
    public void Connect(bool updateSystemTime)
    {
        Array.Clear(_data);
        _data[0] = 0x1B; // leap indicator 0, version 3, mode 3 (client)
        using var udp = new UdpClient();
        udp.Client.ReceiveTimeout = 5000;
        udp.Connect(_server, 123);
        udp.Send(_data, _data.Length);
        System.Net.IPEndPoint remote = null;
        var reply = udp.Receive(ref remote);
        Array.Copy(reply, _data, Math.Min(reply.Length, _data.Length));
        if (Mode != _Mode.Server && Mode != _Mode.Broadcast)
        {
            throw new InvalidOperationException($"NTP server {_server} did not answer as a server.");
        }
        ulong seconds = (ulong)_data[40] << 24 | (ulong)_data[41] << 16 | (ulong)_data[42] << 8 | _data[43];
        ulong fraction = (ulong)_data[44] << 24 | (ulong)_data[45] << 16 | (ulong)_data[46] << 8 | _data[47];
        TransmitTimestamp = NtpEpoch.AddSeconds(seconds).AddTicks((long)(fraction * TimeSpan.TicksPerSecond >> 32));
    }
}
