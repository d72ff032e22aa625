#nullable enable
using System.Buffers.Binary;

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
}
