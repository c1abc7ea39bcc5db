/*
 * These tests build KetQuaDoc values directly, then run them through SortSources, BuildPriceTable
 * and LookupPrice. LookupPrice finds a price by name and unit and reports a label for where the
 * price came from. The last test covers a machine without Excel.
 */
using Resources;
using TraGiaVatLieu;
using Xunit;

public class CapNhatGiaExcelTests
{
    /// <summary>
    /// Every row sits on page 3, and the expected source labels include that page number.
    /// </summary>
    private static KetQuaDoc Bulletin(int period, params (string Name, string Unit, long Price)[] rows)
    {
        var doc = new KetQuaDoc { Period = period };
        foreach (var (name, unit, price) in rows)
            doc.Dong.Add(new DongGia { Name = name, UnitOfMeasure = unit, Price = price, Trang = 3 });
        return doc;
    }

    [Fact]
    public void NewestBulletinsCheapestPriceIsLookedUp()
    {
        var older = Bulletin(2024 * 12 + 3, ("Xi măng PCB40", "tấn", 1_000_000));
        // The newer bulletin has two rows with the same name and unit but different prices.
        var newer = Bulletin(2024 * 12 + 6, ("Xi măng PCB40", "tấn", 1_500_000), ("Xi măng PCB40", "tấn", 1_450_000));

        var sources = CapNhatGiaExcel.SortSources([(older, "thang3.pdf"), (newer, "thang6.pdf")]);
        var table = CapNhatGiaExcel.BuildPriceTable(sources, 0);

        // The older bulletin's 1,000,000 is lower, but the newest bulletin's cheaper row wins.
        // Multiple is true because two rows matched.
        Assert.Equal(1_450_000, CapNhatGiaExcel.LookupPrice(table, "Xi măng PCB40", "tấn", out var multiple, out var source));
        Assert.True(multiple);
        Assert.Equal("thang6" + AppResources.BD() + "3" + AppResources.c(), source);
        // The unit must match as well: the same name with "kg" finds nothing.
        Assert.Null(CapNhatGiaExcel.LookupPrice(table, "Xi măng PCB40", "kg", out _, out _));
    }

    [Fact]
    public void RegionalPriceOfTheChosenRegionIsLookedUp()
    {
        var doc = new KetQuaDoc { SoVung = 2 };
        doc.Dong.Add(new DongGia { Name = "Đá 1x2", UnitOfMeasure = "m3", Price = 400_000, GiaVung = [null, 380_000], Trang = 2 });
        var sources = CapNhatGiaExcel.SortSources([(doc, "vung.pdf")]);

        // Region index 1 picks GiaVung[1], which is 380,000, over the row's Price of 400,000.
        Assert.Equal(380_000, CapNhatGiaExcel.LookupPrice(CapNhatGiaExcel.BuildPriceTable(sources, 1), "Đá 1x2", "m3", out _, out var source));
        Assert.Equal("vung" + AppResources.BD() + "2" + AppResources.Bd() + "2", source);
    }

    [Fact]
    public void WorkbookUpdateStopsWithoutExcel()
    {
        // This assumes the test machine has no Excel. The update must then throw with this exact
        // message.
        Assert.False(CapNhatGiaExcel.CoExcel);
        var error = Assert.Throws<InvalidOperationException>(() =>
            CapNhatGiaExcel.UpdatePriceWorkbook("gia.xlsx", new BangTra(), CapNhatGiaExcel.PrimaryTemplate));
        Assert.Equal("Máy này chưa cài/đăng ký Excel, không dùng được nút cập nhật Excel.", error.Message);
    }
}
