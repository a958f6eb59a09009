using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using System.Security.Cryptography;
using System.Text;
using norveRio;

namespace BelvoVex.Models;

/// <summary>단말의 최신 하드웨어 정보 스냅샷.</summary>
[BsonIgnoreExtraElements]
[wCollectionBase2(collectionName = "ClientHardware")]
public class ClientHardware : wCollectionBase2<ClientHardware>
{
	public const int maxJsonBytes = 256 * 1024;

	[BsonId]
	[BsonRepresentation(MongoDB.Bson.BsonType.ObjectId)]
	public string? _id { get; set; }

	/// <summary>하드웨어 정보 JSON.</summary>
	public string json { get; set; } = null!;

	/// <summary>JSON의 SHA-256 hex(소문자). 같으면 reportedAt만 갱신한다.</summary>
	public string hash { get; set; } = null!;

	/// <summary>마지막 서버 수신 시각</summary>
	public DateTime reportedAt { get; set; }

	/// <summary>마지막 하드웨어 변경 감지 시각</summary>
	public DateTime changedAt { get; set; }

	public Lanrenor.ClientHardwareInfo? getInfo()
	{
		// Returns null when the stored JSON does not deserialize.
		if (!wJson.deserialize<Lanrenor.ClientHardwareInfo>(out var result, json)) return null;
		return result;
	}

	/// <summary>
	/// Lowercase hex of SHA-256 over the UTF-8 bytes. It must keep this exact format, because
	/// saveAsync compares hashes by plain string equality.
	/// </summary>
	public static string hashOf(string json) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();

	/// <param name="existing">이 단말의 현재 문서</param>
	/// <returns>true는 변경 저장, false는 해시가 같아 수신 시각만 갱신</returns>
	public static async Task<bool> saveAsync(string clientId, string json, string hash, ClientHardware? existing, DateTime nowUtc)
	{
		// A null existing document never equals a hash, so the first report always takes the full
		// write below.
		if (existing?.hash == hash)
		{
			// json and changedAt stay untouched, so changedAt keeps the time of the last real
			// change.
			await updateOneById(clientId, false, U.Set(i => i.reportedAt, nowUtc));
			return false;
		}
		await updateOneById(clientId, true, U.Set(i => i.json, json).Set(i => i.hash, hash).Set(i => i.reportedAt, nowUtc).Set(i => i.changedAt, nowUtc));
		return true;
	}
}
