using BelvoVex.Models;

namespace BelvoVex.Tests;

/// <summary>카운터 문서의 조회 규칙을 MongoDB 대역에서: 직원 로그인.</summary>
[Collection("CounterDb")]
public sealed class ModelDbTests
{
    [Fact]
    public async Task staffLoginRefusesAWrongPasswordAndMovesAnImportedLegacyHashToTheCurrentOne()
    {
        await Account.insert(new Account { _id = "staff-login", pw = Account.hashPassword("secret"), registrationDate = DateTime.UtcNow });
        await Account.insert(new Account { _id = "staff-nopw", registrationDate = DateTime.UtcNow });
        // FNET 이관 직원: 레거시 해시만
        await Account.insert(new Account { _id = "staff-fnet", pwLegacy = "5ebe2294ecd0e0f08eab7690d2a6ee69", registrationDate = DateTime.UtcNow });

        Assert.Null(await Account.verifyAsync("staff-login", "Secret"));
        Assert.Null(await Account.verifyAsync("staff-nopw", ""));
        Assert.Null(await Account.verifyAsync("nobody", "secret"));
        Assert.Null(await Account.verifyAsync("staff-fnet", "Secret"));

        Assert.Equal("staff-fnet", (await Account.verifyAsync("staff-fnet", "secret"))?._id);
        Account moved = await Account.getById("staff-fnet");
        Assert.Equal((Account.hashPassword("secret"), null), (moved.pw, moved.pwLegacy));
        Assert.NotNull(await Account.verifyAsync("staff-fnet", "secret"));
    }
}
