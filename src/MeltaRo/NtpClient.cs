#nullable enable
using System.Buffers.Binary;
using System.Globalization;

namespace MeltaRo;

/// <summary>
/// Represents an SNTP response.
/// </summary>
/// <remarks>
/// See https://tools.ietf.org/html/rfc4330 for field definitions.
/// </remarks>
public sealed record NtpResponse
{
	/// <summary>
	/// Gets or sets a leap second warning.
	/// </summary>
	public int LeapIndicator { get; set; }

	/// <summary>
	/// Gets or sets the stratum of the source clock.
	/// </summary>
	public int Stratum { get; set; }

	/// <summary>
	/// Gets or sets the poll interval in seconds.
	/// </summary>
	public double PollIntervalSeconds { get; set; }

	/// <summary>
	/// Gets or sets the local clock precision used to generate this response.
	/// </summary>
	public int Precision { get; set; }

	/// <summary>
	/// Gets or sets the total delay to the reference source.
	/// </summary>
	public TimeSpan RootDelay { get; set; }

	/// <summary>
	/// Gets or sets the total dispersion to the reference source.
	/// </summary>
	public TimeSpan RootDispersion { get; set; }

	/// <summary>
	/// Gets or sets an identifier indicating the type of reference source.
	/// </summary>
	public string? ReferenceId { get; set; }
}

/// <summary>
/// Implements a simple SNTP client.
/// </summary>
/// <remarks>
/// https://tools.ietf.org/html/rfc4330.
/// </remarks>
public static class NtpClient
{
	/// <summary>
	/// Last server response.
	/// </summary>
	public static NtpResponse? LastResponse;

	/// <summary>
	/// This is 2^32, the unit of the 32-bit NTP fraction field. For example, a fraction of
	/// 2147483648 divided by this gives 0.5 seconds.
	/// </summary>
	private const double FACTOR = 4294967296.0;

	/// <summary>
	/// Seconds from the NTP era start (1900-01-01) to the Unix epoch.
	/// </summary>
	private const ulong EpochDelta = 2208988800UL;

	private const int DefaultPort = 123;

	/// <summary>
	/// Asks <paramref name="server"/> ("host" or "host:port") for its time and returns the clock
	/// offset of RFC 4330: the server's time minus the local clock, corrected for the round trip.
	/// Throws when the server cannot be reached, does not answer within <paramref name="timeout"/>,
	/// or sends no valid reply.
	/// </summary>
	public static async Task<TimeSpan> GetClockOffset(string server, TimeSpan timeout, CancellationToken cancelToken = default)
	{
		var (host, port) = SplitServer(server);

		using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancelToken);
		timeoutSource.CancelAfter(timeout);
		var token = timeoutSource.Token;

		var addresses = await System.Net.Dns.GetHostAddressesAsync(host, token).ConfigureAwait(false);
		var address = addresses.FirstOrDefault(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) ?? addresses.First();

		using var udp = new System.Net.Sockets.UdpClient(address.AddressFamily);
		udp.Connect(address, port);

		// Client request: LI 0, version 4, mode 3 (client); the transmit timestamp carries the
		// send time (T1), which the server echoes as the originate timestamp.
		var request = new byte[48];
		request[0] = 0x23;
		var t1 = DateTime.UtcNow;
		WriteTimestamp(request.AsSpan(40), t1);
		await udp.SendAsync(request, token).ConfigureAwait(false);

		var result = await udp.ReceiveAsync(token).ConfigureAwait(false);
		var t4 = DateTime.UtcNow;
		var reply = result.Buffer;

		if (reply.Length < 48)
			throw new InvalidDataException("NTP reply too short.");
		int mode = reply[0] & 0x7;
		int stratum = reply[1];
		if (mode != 4 && mode != 5)
			throw new InvalidDataException($"NTP reply has mode {mode}.");
		if (stratum == 0)
			throw new InvalidDataException("NTP server sent a kiss-o'-death reply.");
		if (!reply.AsSpan(24, 8).SequenceEqual(request.AsSpan(40, 8)))
			throw new InvalidDataException("NTP reply does not answer this request.");

		var t2 = ReadTimestamp(reply.AsSpan(32));
		var t3 = ReadTimestamp(reply.AsSpan(40));

		LastResponse = new NtpResponse
		{
			LeapIndicator = reply[0] >> 6,
			Stratum = stratum,
			PollIntervalSeconds = Math.Pow(2, (sbyte)reply[2]),
			Precision = (sbyte)reply[3],
			RootDelay = ReadShortFormat(reply.AsSpan(4)),
			RootDispersion = ReadShortFormat(reply.AsSpan(8)),
			ReferenceId = stratum == 1
				? System.Text.Encoding.ASCII.GetString(reply, 12, 4).TrimEnd('\0')
				: new System.Net.IPAddress(reply.AsSpan(12, 4)).ToString(),
		};

		// offset = ((T2 - T1) + (T3 - T4)) / 2
		return TimeSpan.FromTicks(((t2 - t1) + (t3 - t4)).Ticks / 2);
	}

	private static (string Host, int Port) SplitServer(string server)
	{
		server = server.Trim();
		int colon = server.LastIndexOf(':');
		// A single colon separates a port; IPv6 literals (several colons) have none unless bracketed.
		if (server.StartsWith('['))
		{
			int end = server.IndexOf(']');
			var host = server[1..end];
			return (host, end + 1 < server.Length && server[end + 1] == ':' ? int.Parse(server[(end + 2)..], CultureInfo.InvariantCulture) : DefaultPort);
		}
		if (colon > 0 && server.IndexOf(':') == colon)
			return (server[..colon], int.Parse(server[(colon + 1)..], CultureInfo.InvariantCulture));
		return (server, DefaultPort);
	}

	private static DateTime ReadTimestamp(ReadOnlySpan<byte> data)
	{
		ulong seconds = BinaryPrimitives.ReadUInt32BigEndian(data);
		ulong fraction = BinaryPrimitives.ReadUInt32BigEndian(data[4..]);
		// Era 0 ends in 2036; values below the Unix epoch are taken as era 1.
		double unixSeconds = seconds >= EpochDelta ? seconds - EpochDelta : seconds + (4294967296UL - EpochDelta);
		return DateTime.UnixEpoch.AddTicks((long)(unixSeconds * TimeSpan.TicksPerSecond) + (long)(fraction / FACTOR * TimeSpan.TicksPerSecond));
	}

	private static void WriteTimestamp(Span<byte> data, DateTime utc)
	{
		var sinceUnix = utc - DateTime.UnixEpoch;
		ulong seconds = (ulong)(sinceUnix.Ticks / TimeSpan.TicksPerSecond) + EpochDelta;
		ulong fraction = (ulong)(sinceUnix.Ticks % TimeSpan.TicksPerSecond / (double)TimeSpan.TicksPerSecond * FACTOR);
		BinaryPrimitives.WriteUInt32BigEndian(data, (uint)seconds);
		BinaryPrimitives.WriteUInt32BigEndian(data[4..], (uint)fraction);
	}

	/// <summary>
	/// Reads the 32-bit NTP short format: 16 bits of seconds and 16 bits of fraction.
	/// </summary>
	private static TimeSpan ReadShortFormat(ReadOnlySpan<byte> data) =>
		TimeSpan.FromSeconds(BinaryPrimitives.ReadUInt32BigEndian(data) / 65536.0);
}
