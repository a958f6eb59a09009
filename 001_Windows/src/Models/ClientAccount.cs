/*
 * Stores a store's member accounts as MongoDB documents and provides the queries and updates that
 * act on them. Name, phone and email are trimmed and encrypted before they are written and are
 * decrypted on read. Login ids are trimmed and lower-cased on every write and lookup. Accounts are
 * hidden by setting deletedDate, and most reads and updates add the notDeleted filter so hidden
 * accounts drop out. Password handling covers the current hash, a legacy hash that can be
 * upgraded, and a first-time set for accounts with no password.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using System.Text.RegularExpressions;
using norveRio;

namespace BelvoVex.Models;

/// <summary>
/// 매장 회원 계정. name/phone/email은 Global.encDec로 암호화해 저장한다.
/// </summary>
[BsonIgnoreExtraElements]
[wCollectionBase2(collectionName = "Account")]
public class ClientAccount : wCollectionBase2<ClientAccount>
{
	[BsonId]
	[BsonRepresentation(BsonType.ObjectId)]
	public string? _id { get; set; }

	/// <summary>
	/// Filled in by insert from the configured store id.
	/// </summary>
	[BsonRepresentation(BsonType.ObjectId)]
	public string _storeId { get; set; } = null!;

	/// <summary>로그인 ID. 소문자로 저장돼 대소문자 구분 없이 매칭된다.</summary>
	[BsonIgnoreIfDefault]
	public string loginId { get; set; } = "";

	/// <summary>비밀번호 해시(64자 hex).</summary>
	[BsonIgnoreIfDefault]
	public string pwHash { get; set; } = "";

	/// <summary>레거시 비밀번호 해시. 새 비밀번호 해시를 설정하면 지워진다.</summary>
	[BsonIgnoreIfDefault]
	public string pwLegacy { get; set; } = "";

	/// <summary>암호화된 이름.</summary>
	public string name { get; set; } = "";

	/// <summary>
	/// Encrypted phone; insert stores null for a blank phone, and BsonIgnoreIfDefault then leaves
	/// the field out.
	/// </summary>
	[BsonIgnoreIfDefault]
	public string phone { get; set; } = "";

	/// <summary>
	/// Encrypted email, stored the same way as phone.
	/// </summary>
	[BsonIgnoreIfDefault]
	public string email { get; set; } = "";

	/// <summary>통합 회원 ID. 없으면 생략.</summary>
	[BsonIgnoreIfDefault]
	[BsonRepresentation(BsonType.ObjectId)]
	public string unifiedId { get; set; } = "";

	/// <summary>통합 회원의 로그인 ID(소문자).</summary>
	[BsonIgnoreIfDefault]
	public string unifiedLoginId { get; set; } = "";

	/// <summary>
	/// Set at insert from the default member group; fillMissingGroup fills it later where it is
	/// absent.
	/// </summary>
	[BsonIgnoreIfDefault]
	[BsonRepresentation(BsonType.ObjectId)]
	public string? _memberGroupId { get; set; }

	/// <summary>
	/// walletMain plus walletBonus is the balance getRemainMoney returns; no method here writes any
	/// wallet field.
	/// </summary>
	[BsonIgnoreIfDefault]
	public long walletMain { get; set; }

	[BsonIgnoreIfDefault]
	public long walletBonus { get; set; }

	[BsonIgnoreIfDefault]
	public long chargedNet { get; set; }

	[BsonIgnoreIfDefault]
	public long bonusPaidNet { get; set; }

	[BsonIgnoreIfDefault]
	public long usedTotal { get; set; }

	[BsonIgnoreIfDefault]
	public long transferredOut { get; set; }

	[BsonIgnoreIfDefault]
	public string walletSig { get; set; } = "";

	/// <summary>가입일시(UTC).</summary>
	public DateTime registerDate { get; set; }

	/// <summary>최근 로그인 일시(UTC).</summary>
	[BsonIgnoreIfDefault]
	public DateTime lastLoginDate { get; set; }

	/// <summary>사용자 숨김 시각.</summary>
	[BsonIgnoreIfDefault]
	public DateTime deletedDate { get; set; }

	/// <summary>
	/// A missing or default deletedDate is not greater than MinValue, so it passes; softDelete
	/// stores the current time, which then fails the filter.
	/// </summary>
	private static FilterDefinition<ClientAccount> notDeleted => !F.Gt(i => i.deletedDate, DateTime.MinValue);

	/// <summary>
	/// Null becomes "", then the value is trimmed and lower-cased, e.g. " Kim01 " becomes "kim01".
	/// </summary>
	public static string normalizeLoginId(string? loginId) => (loginId ?? "").Trim().ToLowerInvariant();

	/// <summary>표시명 규칙: "이름(loginId)". 이름 없으면 loginId만.</summary>
	public static string buildDisplayName(string? name, string? loginId) => string.IsNullOrEmpty(name) ? loginId ?? "" : name + "(" + loginId + ")";

	/// <summary>계정 문서의 복호화된 이름과 loginId로 표시명을 만든다.</summary>
	public string getDisplayName() => buildDisplayName(getName(), this.loginId);

	/// <summary>
	/// The input is normalized like the stored value, so "KIM01" finds "kim01".
	/// </summary>
	public static Task<ClientAccount?> getByLoginId(string loginId) => get(F.Eq(i => i.loginId, normalizeLoginId(loginId)) & notDeleted);

	/// <summary>
	/// A login id that belongs only to a hidden account counts as not existing.
	/// </summary>
	public static async Task<bool> existsLoginId(string loginId) => await getByLoginId(loginId) != null;

	public static Task<List<ClientAccount>> getListByLoginIdContains(string keyword)
	{
		keyword = normalizeLoginId(keyword);
		// An empty keyword would build a regex that matches every account, so it returns an empty
		// list without querying.
		if (keyword.Length == 0) return Task.FromResult(new List<ClientAccount>());
		// Escaping makes the keyword literal, e.g. "a.b" matches only "a.b" and not "axb"; "i"
		// makes the match case-insensitive.
		var regex = new BsonRegularExpression(Regex.Escape(keyword), "i");
		return getList(F.Regex(i => i.loginId, regex) & notDeleted, S.Ascending(i => i.loginId));
	}

	/// <summary>
	/// An empty id returns null without querying.
	/// </summary>
	public static Task<ClientAccount?> getByUnifiedId(string unifiedId) => string.IsNullOrEmpty(unifiedId) ? Task.FromResult<ClientAccount?>(null) : get(F.Eq(i => i.unifiedId, unifiedId) & notDeleted);

	/// <summary>
	/// name is stored as "" when blank, while phone, email, unifiedId and unifiedLoginId become
	/// null so the attributes leave them out.
	/// </summary>
	public static async Task<ClientAccount> insert(string loginId, string pwHash, string name, string phone, string email, string unifiedId, string unifiedLoginId)
	{
		var doc = new ClientAccount();
		doc._storeId = emptyToNull(Global.settings.storeId)!;
		doc.loginId = normalizeLoginId(loginId);
		doc.pwHash = pwHash;
		doc.name = encrypt(name) ?? "";
		doc.phone = encrypt(phone);
		doc.email = encrypt(email);
		doc.unifiedId = emptyToNull(unifiedId);
		doc.unifiedLoginId = emptyToNull(normalizeLoginId(unifiedLoginId));
		// The result is null when there is no default group.
		doc._memberGroupId = (await MemberGroup.getDefault())?._id;
		doc.registerDate = DateTime.UtcNow;
		return await insert(doc);
	}

	/// <summary>a–z 8자 무작위 후보를 최대 5회 만들어 쓰이지 않은 것을 반환. 모두 쓰이고 있으면 null.</summary>
	public static async Task<string?> generateLoginId()
	{
		for (int attempt = 0; attempt < 5; attempt++)
		{
			// Fills eight characters from 'a' plus a random offset of 0 to 25.
			string candidate = string.Create(8, 0, (span, _) => { for (int i = 0; i < span.Length; i++) span[i] = (char)('a' + Random.Shared.Next(26)); });
			if (!await existsLoginId(candidate)) return candidate;
		}
		return null;
	}

	public static Task<UpdateResult> linkUnified(string _id, string unifiedId, string unifiedLoginId)
	{
		// A blank unifiedLoginId reaches SetOrUnset as null.
		UpdateDefinition<ClientAccount> update = U.Set(i => i.unifiedId, unifiedId).SetOrUnset(i => i.unifiedLoginId, emptyToNull(normalizeLoginId(unifiedLoginId)));
		return updateOneById(_id, false, update);
	}

	/// <summary>통합 회원을 연결하면서 비밀번호 해시를 바꾸고 레거시 해시를 지운다. 이름·전화·이메일은 값이 있을 때만 갱신.</summary>
	public static Task<UpdateResult> applyUnifiedAccount(string _id, string unifiedId, string unifiedLoginId, string pwHash, string? name, string? phone, string? email)
	{
		// Removing pwLegacy stops matchPassword from accepting the old legacy hash.
		UpdateDefinition<ClientAccount> update = U.Set(i => i.unifiedId, unifiedId).Set(i => i.pwHash, pwHash).Unset(i => i.pwLegacy).SetOrUnset(i => i.unifiedLoginId, emptyToNull(normalizeLoginId(unifiedLoginId)));
		string? encName = encrypt(name);
		// Blank or null inputs encrypt to null, so the stored value stays as it was.
		if (encName != null) update = update.Set(i => i.name, encName);
		string? encPhone = encrypt(phone);
		if (encPhone != null) update = update.Set(i => i.phone, encPhone);
		string? encEmail = encrypt(email);
		if (encEmail != null) update = update.Set(i => i.email, encEmail);
		return updateOneById(_id, false, update);
	}

	/// <summary>최근 로그인 일시를 현재(UTC)로 갱신.</summary>
	public static Task<UpdateResult> touchLastLogin(string _id) => updateOneById(_id, false, U.Set(i => i.lastLoginDate, DateTime.UtcNow));

	/// <summary>숨김 계정을 제외하고 가입일 역순으로 조회.</summary>
	public static Task<List<ClientAccount>> getListNotDeleted() => getList(notDeleted, S.Descending(i => i.registerDate));

	/// <summary>이름·전화·이메일 갱신. 비밀번호 해시와 회원 그룹은 값이 있을 때만 바꾼다.</summary>
	public static Task<UpdateResult> updateProfile(string _id, string name, string phone, string email, string? pwHash = null, string? _memberGroupId = null)
	{
		// Unlike applyUnifiedAccount, blanks are not skipped here: name is set to "" and phone or
		// email go to SetOrUnset as null.
		UpdateDefinition<ClientAccount> update = U.Set(i => i.name, encrypt(name) ?? "").SetOrUnset(i => i.phone, encrypt(phone)).SetOrUnset(i => i.email, encrypt(email));
		// A new password also drops the legacy hash.
		if (!string.IsNullOrEmpty(pwHash)) update = update.Set(i => i.pwHash, pwHash!).Unset(i => i.pwLegacy);
		if (!string.IsNullOrEmpty(_memberGroupId)) update = update.Set(i => i._memberGroupId, _memberGroupId!);
		return updateOneById(_id, false, update);
	}

	/// <summary>pwLegacy가 legacyHash와 같을 때만 새 비밀번호 해시로 바꾸고 레거시 해시를 지운다.</summary>
	public static Task<UpdateResult> upgradeLegacyPassword(string _id, string legacyHash, string pwHash) =>
		updateOne(Fid(_id) & F.Eq(i => i.pwLegacy, legacyHash), false, U.Set(i => i.pwHash, pwHash).Unset(i => i.pwLegacy));

	/// <summary>비밀번호 해시와 레거시 해시가 모두 없는 계정에만 최초 비밀번호 설정.</summary>
	public static Task<UpdateResult> setInitialPassword(string _id, string pwHash) =>
		updateOne(Fid(_id) & notDeleted & (F.Eq(i => i.pwHash, "") | !F.Exists(i => i.pwHash)) & (F.Eq(i => i.pwLegacy, (string?)null) | F.Eq(i => i.pwLegacy, "")), false, U.Set(i => i.pwHash, pwHash));

	/// <summary>회원 그룹별 계정 수(숨김 계정 제외).</summary>
	public static Task<Dictionary<string, int>> getMemberGroupCountMap() => Global.countByObjectIdField<ClientAccount>(C, notDeleted, nameof(_memberGroupId));

	/// <summary>지정한 계정들의 회원 그룹 변경.</summary>
	public static Task<UpdateResult> updateMemberGroupByIds(IEnumerable<string> _ids, string _memberGroupId) =>
		updateMany(F.In(i => i._id, _ids) & notDeleted, false, U.Set(i => i._memberGroupId, _memberGroupId));

	/// <summary>회원 그룹이 없는 계정에만 채움</summary>
	public static Task fillMissingGroup(string? _memberGroupId)
	{
		// With no group id there is nothing to fill, so no update runs.
		if (string.IsNullOrEmpty(_memberGroupId)) return Task.CompletedTask;
		// There is no notDeleted filter here, so hidden accounts are filled as well.
		return updateMany(!F.Exists(i => i._memberGroupId), false, U.Set(i => i._memberGroupId, _memberGroupId!));
	}

	/// <summary>사용자 숨김</summary>
	public static Task<UpdateResult> softDelete(string _id) => updateOneById(_id, false, U.Set(i => i.deletedDate, DateTime.UtcNow));

	/// <summary>
	/// Turning "" into null lets BsonIgnoreIfDefault omit the field.
	/// </summary>
	private static string? emptyToNull(string? value) => string.IsNullOrEmpty(value) ? null : value;

	/// <summary>앞뒤 공백을 지우고 암호화. 빈 값은 null.</summary>
	private static string? encrypt(string? plain)
	{
		plain = plain?.Trim();
		// Whitespace-only input trims to empty and returns null rather than ciphertext.
		return string.IsNullOrEmpty(plain) ? null : Global.encDec.encryptStr(plain)!;
	}

	/// <summary>
	/// For example, 5000 main plus 1000 bonus gives 6000.
	/// </summary>
	public long getRemainMoney() => this.walletMain + this.walletBonus;

	/// <summary>
	/// Uses the same conditions as the setInitialPassword filter: an empty pwHash and a null or
	/// empty pwLegacy.
	/// </summary>
	public bool hasNoPassword() => this.pwHash.Length == 0 && string.IsNullOrEmpty(this.pwLegacy);

	/// <summary>비밀번호 해시가 이 계정의 것인지 확인. 일치하지 않으면 레거시 해시도 검사.</summary>
	public (bool ok, bool legacy) matchPassword(string curPwHash, string? curLegacyHash)
	{
		// Both hashes must be 64 characters long, so an empty stored hash never matches, not even
		// an empty input.
		if (curPwHash.Length == 64 && this.pwHash.Length == 64 && this.pwHash == curPwHash) return (true, false);
		bool legacy = Lanrenor.ClientAccountCredential.isLegacyHash(curLegacyHash) && !string.IsNullOrEmpty(this.pwLegacy) && this.pwLegacy == curLegacyHash;
		// A legacy match returns (true, true) so the caller can run upgradeLegacyPassword; a
		// failed match returns (false, false).
		return (legacy, legacy);
	}

	public string getName() => Global.encDec.decryptStr(this.name)!;

	/// <summary>
	/// Returns whatever decryptStr gives for a phone that was never stored, which may be null.
	/// </summary>
	public string? getPhone() => Global.encDec.decryptStr(this.phone);

	public string? getEmail() => Global.encDec.decryptStr(this.email);
}
