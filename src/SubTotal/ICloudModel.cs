using System.Text.Json;
using System.Text.Json.Serialization;

namespace SubTotal;

/// <summary>
/// A CloudKit error, as the body of a failed request or as the error of one record in a
/// successful one. AUTHENTICATION_REQUIRED carries the sign-in page in redirectURL.
/// </summary>
sealed class ICloudException : Exception
{
	public string? serverErrorCode { get; set; }
	public string? reason { get; set; }
	public string? redirectURL { get; set; }

	public override string Message => $"{serverErrorCode}: {reason}";
}

sealed class ICloudFetchRequest
{
	public List<ICloudLookup>? records { get; set; }
}

sealed class ICloudLookup
{
	public string? recordName { get; set; }
}

sealed class ICloudModifyRequest
{
	public List<ICloudRecordOperation>? operations { get; set; }
}

sealed class ICloudRecordOperation
{
	/// <summary>Replaces the record whether it exists or not, without its change tag.</summary>
	public string operationType { get; set; } = "forceReplace";
	public ICloudRecord? record { get; set; }
}

/// <summary>Answer of records/lookup and records/modify.</summary>
sealed class ICloudResponse
{
	public List<ICloudRecord>? records { get; set; }
}

/// <summary>
/// A record sent or received, or a record's error in a records answer.
/// </summary>
sealed class ICloudRecord
{
	public string? recordName { get; set; }
	public string? recordType { get; set; }
	public Dictionary<string, ICloudField>? fields { get; set; }
	public string? serverErrorCode { get; set; }
	public string? reason { get; set; }

	/// <summary>The myModifiedDate field (Unix milliseconds) of a received record.</summary>
	[JsonIgnore]
	public DateTimeOffset? MyModifiedDate => fields?.GetValueOrDefault("myModifiedDate")?.value is JsonElement e
		? DateTimeOffset.FromUnixTimeMilliseconds(e.GetInt64()) : null;

	/// <summary>The data field (the asset) of a received record.</summary>
	[JsonIgnore]
	public ICloudAsset? AssetFile => fields?.GetValueOrDefault("data")?.value is JsonElement e
		? e.Deserialize(ICloudJsonContext.Default.ICloudAsset) : null;
}

sealed class ICloudField
{
	/// <summary>An ICloudAsset or a number when sent; a JsonElement when received.</summary>
	public object? value { get; set; }
}

/// <summary>Asks for upload URLs, one for each record field.</summary>
sealed class ICloudUploadRequest
{
	public List<ICloudAssetField>? tokens { get; set; }
}

sealed class ICloudAssetField
{
	public string? recordName { get; set; }
	public string? recordType { get; set; }
	public string? fieldName { get; set; }
}

sealed class ICloudAssetResponse
{
	public List<ICloudAssetToken>? tokens { get; set; }
}

sealed class ICloudAssetToken
{
	public string? recordName { get; set; }
	public string? fieldName { get; set; }
	public string? url { get; set; }
}

/// <summary>Answer of the upload URL: the asset a record field then names.</summary>
sealed class UploadAssetResponse
{
	public ICloudAsset? singleFile { get; set; }
}

sealed class ICloudAsset
{
	public string? fileChecksum { get; set; }
	public long size { get; set; }
	public string? referenceChecksum { get; set; }
	public string? wrappingKey { get; set; }
	public string? receipt { get; set; }
	public string? downloadURL { get; set; }
}
