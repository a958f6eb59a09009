using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using norveRio;

namespace BelvoVex.Models;

/// <summary>
/// 카운터 직원 계정. _id가 로그인 ID("admin"은 관리자). name/phone/email은 Global.encDec로 암호화해 저장한다.
/// </summary>
[BsonIgnoreExtraElements]
[wCollectionBase2(collectionName = "CounterAccount")]
public class Account : wCollectionBase2<Account>
{
    [BsonId]
    public string _id { get; set; }

    /// <summary>비밀번호 해시 (ClientAccountCredential.hash).</summary>
    [BsonIgnoreIfDefault]
    public string pw { get; set; } = "";

    /// <summary>레거시 비밀번호 해시 (이관분).</summary>
    [BsonIgnoreIfNull]
    public string pwLegacy { get; set; }

    /// <summary>암호화된 이름.</summary>
    [BsonIgnoreIfNull]
    public string name { get; set; }

    [BsonIgnoreIfNull]
    public string phone { get; set; }

    [BsonIgnoreIfNull]
    public string email { get; set; }

    /// <summary>근무 시작일(UTC).</summary>
    [BsonIgnoreIfNull]
    public DateTime? workStartDate { get; set; }

    /// <summary>개인정보 제공 동의.</summary>
    [BsonIgnoreIfDefault]
    public bool infoProvideConsent { get; set; }

    /// <summary>등록일시(UTC). 같은 ID로 다시 만든 계정을 가른다.</summary>
    public DateTime registrationDate { get; set; }

    /// <summary>허용된 권한 키 (Permission).</summary>
    [BsonIgnoreIfNull]
    public List<string> permissions { get; set; }

    /// <summary>권한 트리 개정 번호.</summary>
    [BsonIgnoreIfDefault]
    public int permissionsRev { get; set; }

    public static string hashPassword(string pw) => Lanrenor.ClientAccountCredential.hash(pw);

    /// <summary>ID와 비밀번호가 맞는 계정. 맞지 않으면 null.</summary>
    public static async Task<Account> verifyAsync(string id, string pw)
    {
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(pw))
            return null;
        Account account = await getById(id);
        if (account == null)
            return null;
        string pwHash = hashPassword(pw);
        if (account.pw == pwHash)
            return account;
        // 이관 계정은 레거시 해시로 맞추고, 맞으면 현재 해시로 옮긴다 (회원과 같이)
        string legacyHash = Lanrenor.ClientAccountCredential.legacyHash(pw);
        if (string.IsNullOrEmpty(account.pwLegacy) || !string.Equals(account.pwLegacy, legacyHash, StringComparison.OrdinalIgnoreCase))
            return null;
        await updateOne(Fid(id) & F.Eq(i => i.pwLegacy, account.pwLegacy), false, U.Set(i => i.pw, pwHash).Unset(i => i.pwLegacy));
        account.pw = pwHash;
        account.pwLegacy = null;
        return account;
    }

    public string getName() => Global.encDec.decryptStr(name);

    public string getPhone() => Global.encDec.decryptStr(phone);

    /// <summary>표시명 규칙: "이름(ID)". 이름 없으면 ID만.</summary>
    public string getDisplayName() => ClientAccount.buildDisplayName(getName(), _id);
}
