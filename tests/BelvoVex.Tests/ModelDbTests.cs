using BelvoVex.Models;
using MongoDB.Bson;

namespace BelvoVex.Tests;

/// <summary>카운터 문서의 조회·갱신 규칙을 MongoDB 대역에서: 직원 로그인, 상품 카테고리/단위 참조 수.</summary>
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

    [Fact]
    public async Task categoryAndUnitCountsFollowTheProductsAndARemovedCategoryLeavesThem()
    {
        string a = ObjectId.GenerateNewId().ToString(), b = ObjectId.GenerateNewId().ToString(), unit = ObjectId.GenerateNewId().ToString();
        Product make(string name, params string[] categories) => new Product
        {
            _id = ObjectId.GenerateNewId().ToString(), name = name, _unitId = unit, registerDate = DateTime.UtcNow,
            categories = categories.Select(i => new ProductCategoryRef { _categoryId = i }).ToList(),
        };
        Product both = make("count-both", a, b);
        await Product.insert(both);
        await Product.insert(make("count-a", a));

        Dictionary<string, int> byCategory = await Product.getCategoryCountMap();
        Assert.Equal(2, byCategory[a]);
        Assert.Equal(1, byCategory[b]);
        Assert.Equal(2, (await Product.getUnitCountMap())[unit]);

        await Product.removeCategory(a);
        Assert.Equal(0, await Product.countByCategory(a));
        Product after = await Product.getById(both._id);
        Assert.True(after.hasCategory(b));
        Assert.False(after.hasCategory(a));
    }
}
