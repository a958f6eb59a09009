using BelvoVex.Models;

namespace BelvoVex.Tests;

/// <summary>카운터 문서의 조회 규칙을 MongoDB 대역에서: 직원 로그인.</summary>
[Collection("CounterDb")]
public sealed class ModelDbTests
{
    [Fact]
    public async Task staffLoginMatchesOnlyTheStoredPasswordHash()
    {
        await Account.insert(new Account { _id = "staff-login", pw = Account.hashPassword("secret"), registrationDate = DateTime.UtcNow });
        await Account.insert(new Account { _id = "staff-nopw", registrationDate = DateTime.UtcNow });

        Assert.Equal("staff-login", (await Account.verifyAsync("staff-login", "secret"))?._id);
        Assert.Null(await Account.verifyAsync("staff-login", "Secret"));
        Assert.Null(await Account.verifyAsync("staff-nopw", ""));
        Assert.Null(await Account.verifyAsync("nobody", "secret"));
    }
}
