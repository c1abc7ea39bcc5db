/*
 * Each test draws a small PDF price bulletin with PdfPig's writer, placing ruled tables and text
 * at known coordinates, saves it to a temporary path and checks what
 * BoDocCongBoGia.ReadPriceDocument extracts from it. The checks cover the rows, title, subtitle
 * and period, and how many pages count as table pages.
 */
using TraGiaVatLieu;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;
using Xunit;

public class BoDocCongBoGiaTests
{
    /// <summary>
    /// Column boundaries in points: five edges give four columns, holding the row number, name,
    /// unit and price.
    /// </summary>
    private static readonly double[] Edges = [40, 80, 300, 360, 540];
    private const double RowHeight = 20;

    /// <summary>
    /// Draws a vertical rule at each edge and a horizontal rule at each of the rows.Length + 1 row
    /// boundaries, then puts each cell's text 3 points right of its left edge and 14 below its
    /// row's top. For example, three rows from top 740 have rules at 740, 720, 700 and 680.
    /// </summary>
    private static void DrawTable(PdfPageBuilder page, PdfDocumentBuilder.AddedFont font, double[] edges, double top, string[][] rows)
    {
        double bottom = top - rows.Length * RowHeight;
        foreach (double x in edges)
            page.DrawLine(new PdfPoint(x, top), new PdfPoint(x, bottom));
        for (int i = 0; i <= rows.Length; i++)
            page.DrawLine(new PdfPoint(edges[0], top - i * RowHeight), new PdfPoint(edges[^1], top - i * RowHeight));
        for (int i = 0; i < rows.Length; i++)
            for (int j = 0; j < rows[i].Length; j++)
                page.AddText(rows[i][j], 9, new PdfPoint(edges[j] + 3, top - i * RowHeight - 14), font);
    }

    /// <summary>
    /// Each delegate draws one A4 page, and all pages share one TrueType font read from a fixed
    /// system path, so the test needs that font installed. The PDF gets a unique name in the temp
    /// folder and is not deleted afterwards.
    /// </summary>
    private static string WriteBulletin(params Action<PdfPageBuilder, PdfDocumentBuilder.AddedFont>[] pages)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddTrueTypeFont(File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"));
        foreach (var draw in pages)
            draw(builder.AddPage(PageSize.A4), font);
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    /// <summary>
    /// Draws the title and subtitle above a four-row table. Its third row has "nt" in place of a
    /// price.
    /// </summary>
    private static void FirstPage(PdfPageBuilder page, PdfDocumentBuilder.AddedFont font)
    {
        page.AddText("BẢNG GIÁ VẬT LIỆU XÂY DỰNG", 12, new PdfPoint(150, 800), font);
        page.AddText("(Công bố kèm theo văn bản tháng 6 năm 2024)", 10, new PdfPoint(150, 780), font);
        DrawTable(page, font, Edges, 740,
        [
            ["STT", "Tên vật liệu", "ĐVT", "Giá (đồng/đơn vị)"],
            ["1", "Xi măng PCB40", "tấn", "1.450.000"],
            ["2", "Xi măng PCB30", "tấn", "nt"],
            ["3", "Cát vàng", "m3", "250.000"],
        ]);
    }

    [Fact]
    public void ReadsRowsTitleAndPeriodOfABulletin()
    {
        KetQuaDoc doc = BoDocCongBoGia.ReadPriceDocument(WriteBulletin(FirstPage));

        // The header row is not among the rows. "1.450.000" reads as 1,450,000, and the "nt" row
        // is expected to carry the price of the row above it.
        Assert.Equal(
            [("Xi măng PCB40", "tấn", 1_450_000L), ("Xi măng PCB30", "tấn", 1_450_000L), ("Cát vàng", "m3", 250_000L)],
            doc.Dong.Select(d => (d.Name, d.UnitOfMeasure, d.Price.GetValueOrDefault())));
        Assert.Equal("BẢNG GIÁ VẬT LIỆU XÂY DỰNG", doc.TieuDe);
        Assert.Equal("(Công bố kèm theo văn bản tháng 6 năm 2024)", doc.Subtitle);
        // The expected period is the subtitle's year times 12 plus its month.
        Assert.Equal(2024 * 12 + 6, doc.Period);
    }

    [Fact]
    public void PageWithoutHeaderContinuesOnlyWhenEveryColumnLinesUp()
    {
        // Page two has no header but uses the same edges, so it should continue the table. Page
        // three has six edges, so its columns do not line up with the table's.
        string path = WriteBulletin(FirstPage,
            (page, font) => DrawTable(page, font, Edges, 800, [["4", "Gạch đặc", "viên", "1.200"]]),
            (page, font) => DrawTable(page, font, [40, 80, 300, 340, 360, 540], 800, [["1", "Công ty Minh An", "Q1", "", "0903123456"]]));

        KetQuaDoc doc = BoDocCongBoGia.ReadPriceDocument(path);

        // Only the second page's row is added; the third page's row is left out.
        Assert.Equal(["Xi măng PCB40", "Xi măng PCB30", "Cát vàng", "Gạch đặc"], doc.Dong.Select(d => d.Name));
        Assert.Equal(1_200, doc.Dong[^1].Price);
        // The first two pages count as table pages, and the third does not.
        Assert.Equal(2, doc.SoTrangCoBang);
    }
}
