using BelvoVex.Models;
using Lanrenor;

namespace BelvoVex.Tests;

/// <summary>카운터 문서(BelvoVex.Models)의 규칙: 주문 차단 시간대, 직원 권한, 자동 비고.</summary>
public sealed class ModelRulesTests
{
    [Fact]
    public void orderBlockCoversAnOvernightRangeOnlyWhileEnabled()
    {
        Product product = new Product
        {
            orderBlockEnabled = true,
            orderBlockRanges = new List<OrderBlockRange> { new OrderBlockRange { fromMinute = 22 * 60, toMinute = 6 * 60 } },
        };
        DateTime at(int hour) => new DateTime(2026, 1, 10, hour, 0, 0, DateTimeKind.Local).ToUniversalTime();

        Assert.True(product.isOrderBlockedAt(at(23)));
        Assert.True(product.isOrderBlockedAt(at(5)));
        Assert.False(product.isOrderBlockedAt(at(6)));
        Assert.False(product.isOrderBlockedAt(at(12)));
        Assert.Equal("22:00~06:00", product.getOrderBlockText());

        product.orderBlockEnabled = false;
        Assert.False(product.isOrderBlockedAt(at(23)));
        Assert.Equal("", product.getOrderBlockText());
    }

    [Fact]
    public void permissionsKeepKnownKeysWhoseRequirementIsOn()
    {
        List<string> kept = Permission.normalize(new[] { "member.delete", "wallet.charge", "wallet.chargeRevoke", "no.such", "wallet.charge" });

        Assert.Equal(new[] { "wallet.charge", "wallet.chargeRevoke" }, kept);
    }

    [Fact]
    public void autoNotesKeepTheirCodesAndArgumentsAndPutTheTypedNoteLast()
    {
        List<AutoNoteItem> notes = AutoNotes.of(AutoNote.FnetImport, AutoNote.FnetImportUsage);
        AutoNotes.append(notes, AutoNote.OrderLines, "Coffee", "");

        Assert.Equal(new[] { (int)AutoNote.FnetImport, (int)AutoNote.FnetImportUsage, (int)AutoNote.OrderLines }, notes.Select(i => i.code));
        Assert.Equal("Coffee", notes[2].arg);
        Assert.Null(notes[2].arg2);
        Assert.EndsWith(AutoNotes.separator + "typed", AutoNotes.build(notes, " typed "));
        Assert.Equal("typed", AutoNotes.build(null, "typed"));
    }
}
