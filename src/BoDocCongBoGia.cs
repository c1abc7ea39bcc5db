/*
 * Reads material prices from a PDF by rebuilding each table from its drawn ruling lines instead of
 * from the spacing between words. For each page, LuoiBang turns stroked segments and thin filled
 * rectangles into clustered row and column lines. DocTrang then finds the header by its topmost
 * "STT" word, labels each column from the header text, and merges cells whose dividing rule is
 * mostly missing using a union-find over cell indexes. Words are assigned to merged cells by their
 * centres, and rows with a price or price text become DongGia entries. Other rows update heading,
 * group and note state in NguCanh, which lives across pages so a table that continues on the next
 * page reuses the previous column layout and carried values. ReadPriceDocument runs the page loop
 * and also derives the title, the period and the PDF date.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics;

namespace TraGiaVatLieu;

/// <summary>
/// Đọc giá vật liệu từ PDF thông qua LƯỚI KẺ của bảng, không qua khoảng trắng.
/// </summary>
/// <remarks>
/// Mỗi bảng đều kẻ lưới rõ (ô bọc chữ bên trong), nên
///  1. nét của lưới chính là dải cột (nét đứng) và dải dòng (nét ngang) — các dải này lấy
///     bằng hình học, không phải gom chữ;
///  2. chữ (Words — từng từ) được gán vào ô bằng tâm;
///  3. mỗi ô = các từ gom theo dòng rồi nối lại; hai ô có nét kẻ giữa bị đứt thì gộp làm một.
/// </remarks>
public static class BoDocCongBoGia
{
    /// <summary>
    /// Group text longer than this is moved to Description on data rows and dropped on heading
    /// rows.
    /// </summary>
    private const int ToiDaNhom = 60;
    /// <summary>
    /// Distance in points within which parallel lines fall into one cluster in RutDay.
    /// </summary>
    private const double KhoangGom = 1.5;
    /// <summary>
    /// A cell edge ruled over less than this fraction of its length counts as absent, so the two
    /// cells on either side are merged.
    /// </summary>
    private const double NguongNoi = 0.6;

    /// <summary>
    /// Header words containing this exact sequence mark the bottom of the header; if none are
    /// found, the bottom of the anchor word is used.
    /// </summary>
    private const string ChuHangTieuDe = "-0123456789";

    /// <summary>
    /// Text columns that accept "as above" substitution and carried values; Index, Price and
    /// PriceZone are not included.
    /// </summary>
    private static readonly Cot[] CotThuong = [Cot.Group, Cot.Name, Cot.Unit, Cot.Standard, Cot.Spec, Cot.Manufacturer, Cot.Origin, Cot.Condition, Cot.Transport, Cot.Note, Cot.Region];
    /// <summary>
    /// A cell holding only "nt", "như trên" or a quote mark means "same as the row above".
    /// </summary>
    private static readonly Regex NhuTren = new(@"^\s*(nt|như trên|[""“”])\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Name text that does not start with a digit and contains only letters, spaces and the listed
    /// punctuation is treated as a note line by DocDongTieuMuc.
    /// </summary>
    private static readonly Regex DongGhiChu = new(@"^(?!\d)[A-Za-zÀ-ỹ ,\-&/.()]+\.?$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A header label of the form digits / N plus roman numeral / digits marks a regional price
    /// column; group 1 gives the zone number.
    /// </summary>
    private static readonly Regex CotVung = new(@"^(\d+)\s*/\s*(Ni{1,3}V?)\s*/\s*(\d+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Checked in order, and the first keyword contained in a label decides the kind. For example,
    /// "đồng/đơn vị" is tested before "đơn vị", so a price header is not taken for a unit column.
    /// </summary>
    private static readonly (string v, Cot c)[] TuKhoaCot =
    {
        ("stt", Cot.Index), ("nhóm", Cot.Group), ("tên", Cot.Name), ("vật liệu", Cot.Name), ("đồng đơn vị", Cot.Price), ("đồng/đơn vị", Cot.Price),
        ("đvt", Cot.Unit), ("đơn vị", Cot.Unit), ("tiêu chuẩn", Cot.Standard), ("quy cách", Cot.Spec), ("hãng", Cot.Manufacturer), ("xuất xứ", Cot.Origin),
        ("điều kiện", Cot.Condition), ("vận chuyển", Cot.Transport), ("ghi chú", Cot.Note), ("khu vực", Cot.Region),
    };
    /// <summary>
    /// Applied to the order-number cell; when it matches, DocDongTieuMuc treats the row's name as a
    /// major heading.
    /// </summary>
    private static readonly Regex TienTo = new(@"^([—\-–]\s*)?\((?![0-9])(?![A-Z][a-z]+,)[^)]{2,}\)\.?$", RegexOptions.Compiled);
    /// <summary>
    /// Group 2 holds the heading without any leading dash.
    /// </summary>
    private static readonly Regex Muc = new(@"^([—\-–]\s*)?(Nh(\((?![0-9])|…|\.\.\.)[^)]*\))$", RegexOptions.Compiled);
    /// <summary>
    /// A plain whole-number order value, used to detect the start of a new numbered item or group.
    /// </summary>
    private static readonly Regex SoThuTu = new(@"^\s*(\d+)\s*$", RegexOptions.Compiled);
    /// <summary>
    /// A parenthesised roman-numeral heading, which DocDongTieuMuc stores as the current unit.
    /// </summary>
    private static readonly Regex DongDonVi = new(@"^([—\-–]\s*)?\((?!\.)[IVX]+\.?(?![0-9])[^)]{2,}\)\.?$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Prices need at least four digits once spaces and dots are removed, so short numbers are not
    /// read as prices.
    /// </summary>
    private static readonly Regex ChuSoGia = new(@"^\s*(\d{4,})\s*$", RegexOptions.Compiled);
    private static readonly Regex DvtGhep = new(@"Trang\s+1\s*/\s*4|1\s*/\s*N(i?)\s*/\s*4|1/N(i)/4", RegexOptions.Compiled);
    /// <summary>
    /// Known unit spellings; used to move a unit that landed in the Standard column into the Unit
    /// field.
    /// </summary>
    private static readonly Regex DonViTinh = new(@"^(?:/?\s*(?:m\s*(?:n\s*k\s*\.?\s*l\s*v|v\s*l))|(lng|ls|l/s|m|cs|cm|km|md|mm|m²|m3|m²|m³|sợi|tuxi|két|cấu|ống|tuýp|chiếc|cái|bộ|kiện|thành|hộp|lít|kg|tấn|m³|m²|m|kW|kVA|V|hộp|thùng|bộ|lần|km|sợi|chiếc|cái|cấu kiện|vòng|hiện trường|về tới|cần mua|gói|hộp|dây|cụm|box))$", RegexOptions.Compiled);
    /// <summary>
    /// Leading text followed by a year and a roman numeral; ChuanDvt rebuilds the unit from the
    /// captured pieces.
    /// </summary>
    private static readonly Regex DvtDao = new(@"^([A-Za-zÀ-ỹ \-&/.]+)((?:19[0-9]{2}|20[0-9]{2}))\s*/\s*0*(I{1,3}V?|Ⅰ|Ⅱ|Ⅲ)\s*0*[\s,&/.]*N\s*I{1,3}$", RegexOptions.Compiled);
    /// <summary>
    /// Matches "tháng M năm YYYY" or "tháng M/YYYY".
    /// </summary>
    private static readonly Regex Thang = new(@"[Tt]háng\s*(\d{1,2})\s*(?:năm|/)\s*(20\d{2})", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A quarter in roman numerals followed by a four-digit year starting with 20.
    /// </summary>
    private static readonly Regex Quy = new(@"(I{1,3}V?|Ⅰ|Ⅱ|Ⅲ)\s*Qu.{0,4} Thu.?(20\d{2})", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// PriceZone marks one of several regional price columns, whose zone number is kept in
    /// CotBang.Vung.
    /// </summary>
    private enum Cot { Index, Group, Name, Unit, Standard, Spec, Manufacturer, Origin, Condition, Transport, Note, Region, Price, PriceZone, }

    /// <summary>
    /// Returns horizontal clusters, which are row rules, and vertical clusters, which are column
    /// rules, both in top-down page coordinates.
    /// </summary>
    private static (List<CumDuong> Ngang, List<CumDuong> Doc) LuoiBang(Page trang)
    {
        var luoi = new PageGrid
        {
            Width = trang.Width,
            Height = trang.Height,
            HorizontalLines = new List<(double tam, double f1, double f2)>(),
            VerticalLines = new List<(double tam, double f1, double f2)>(),
        };

        // Only drawn geometry counts, because rules are read from paths and never from the text.
        foreach (PdfPath nhom in trang.Paths)
        {
            // Clipping paths only limit the visible area and draw nothing, so they would add false
            // rules.
            if (nhom.IsClipping) continue;

            foreach (PdfSubpath net in nhom)
            {
                PdfRectangle? hop = net.GetBoundingRectangle();
                if (!hop.HasValue) continue;
                PdfRectangle r = hop.Value;
                // A filled, unstroked shape is kept only as a thin bar: at most 2.5 high and wider
                // than 2 becomes a horizontal rule through its middle, and the mirrored case
                // becomes a vertical rule.
                if (!nhom.IsStroked)
                {
                    if (!nhom.IsFilled) continue;
                    if (r.Height <= 2.5 && r.Width > 2)
                        ThemNet(new PdfPoint(r.Left, (r.Top + r.Bottom) / 2), new PdfPoint(r.Right, (r.Top + r.Bottom) / 2), ref luoi);
                    else if (r.Width <= 2.5 && r.Height > 2)
                        ThemNet(new PdfPoint((r.Left + r.Right) / 2, r.Bottom), new PdfPoint((r.Left + r.Right) / 2, r.Top), ref luoi);
                    continue;
                }
                // The subpath's start and the current point are tracked so that Close can add the
                // closing edge. A rectangle drawn as a move, three lines and a close therefore
                // yields all four sides. Curves are not handled and add nothing.
                PdfPoint? dau = null, diem = null;
                foreach (PdfSubpath.IPathCommand l in net.Commands)
                {
                    switch (l)
                    {
                        case PdfSubpath.Move d:
                            diem = dau = d.Location;
                            break;
                        case PdfSubpath.Line d:
                            ThemNet(d.From, d.To, ref luoi);
                            diem = d.To;
                            break;
                        case PdfSubpath.Close:
                            if (dau.HasValue && diem.HasValue)
                                ThemNet(diem.Value, dau.Value, ref luoi);
                            diem = dau;
                            break;
                    }
                }
            }
        }
        return (RutDay(luoi.HorizontalLines), RutDay(luoi.VerticalLines));
    }

    /// <summary>
    /// Sorts lines by position and merges those within KhoangGom (1.5) of a cluster's running mean.
    /// For example, 100.0 and 100.8 give a mean of 100.4, and then 101.9 still joins because it is
    /// exactly 1.5 away.
    /// </summary>
    private static List<CumDuong> RutDay(List<(double tam, double f1, double f2)> ds)
    {
        var ket = new List<CumDuong>();
        foreach ((double tam, double f1, double f2) d in ds.OrderBy(d => d.tam))
        {
            CumDuong? c = ket.Count > 0 ? ket[^1] : null;
            if (c == null || d.tam - c.Position > KhoangGom)
            {
                c = new CumDuong { Position = d.tam };
                ket.Add(c);
            }
            // Running mean, so a long chain of points each within 1.5 of the mean can drift the
            // cluster further than 1.5 from its first point.
            c.Position = (c.Position * c.Count + d.tam) / (c.Count + 1);
            c.Count++;
            c.Segments.Add((d.f1, d.f2));
        }

        foreach (CumDuong c in ket)
            c.Segments = GopDoan(c.Segments);

        // Clusters whose merged segments total under 5 points are dropped as specks, such as
        // underlines or character fragments.
        return ket.Where(c => c.TongDai >= 5).ToList();
    }

    /// <summary>
    /// Sorts segments by start and joins each one that begins within 0.5 of the previous end; for
    /// example, (10,20) and (20.4,30) become (10,30). The sorted, non-overlapping result is what
    /// CumDuong.CoverageRatio relies on.
    /// </summary>
    private static List<(double f1, double f2)> GopDoan(List<(double f1, double f2)> ds)
    {
        var ket = new List<(double f1, double f2)>();
        foreach ((double f1, double f2) d in ds.OrderBy(d => d.f1))
        {
            if (ket.Count > 0 && d.f1 <= ket[^1].f2 + 0.5)
                ket[^1] = (ket[^1].f1, Math.Max(ket[^1].f2, d.f2));
            else
                ket.Add(d);
        }
        return ket;
    }

    /// <summary>
    /// Converts PdfPig's bottom-up coordinates to top-down, so Tren is smaller than Bottom. It
    /// NFC-normalises and trims each word, drops empty words, and flags words rotated 90 or 270
    /// degrees as vertical.
    /// </summary>
    private static List<Chu> DsChu(Page trang)
    {
        double caTrang = trang.Height;
        var ket = new List<Chu>();
        foreach (Word w in trang.GetWords())
        {
            string text = w.Text.Normalize(NormalizationForm.FormC).Trim();
            if (text.Length == 0) continue;
            PdfRectangle b = w.BoundingBox;
            ket.Add(new Chu(text, Math.Min(b.Left, b.Right), Math.Max(b.Left, b.Right), caTrang - Math.Max(b.Top, b.Bottom), caTrang - Math.Min(b.Top, b.Bottom), w.TextOrientation is TextOrientation.Rotate90 or TextOrientation.Rotate270));
        }
        return ket;
    }

    /// <summary>
    /// Joins the words of one merged cell. Vertical text goes to NoiChuDoc. Otherwise each word
    /// joins the first line whose band, widened by 1, contains its centre; lines are emitted top to
    /// bottom and their words left to right.
    /// </summary>
    private static string ChuTrongO(List<Chu> mang)
    {
        if (mang.Count == 0) return "";
        // Vertical handling applies when more than half of the words are rotated (for example, 2
        // of 3 words gives 4 > 3) or when the words look like a stack of single characters.
        if (mang.Count(c => c.Doc) * 2 > mang.Count || LaChuXepDoc(mang)) return NoiChuDoc(mang);

        var nhom = new List<(double yMin, double yMax, List<Chu> mang)>();
        foreach (Chu c in mang.OrderBy(c => c.CenterY))
        {
            int o = nhom.FindIndex(d => c.CenterY >= d.yMin - 1 && c.CenterY <= d.yMax + 1);
            if (o >= 0)
                nhom[o] = (Math.Min(nhom[o].yMin, c.Tren), Math.Max(nhom[o].yMax, c.Bottom), nhom[o].mang.Append(c).ToList());
            else
                nhom.Add((c.Tren, c.Bottom, new List<Chu> { c }));
        }
        return string.Join(" ", nhom.OrderBy(d => d.yMin).Select(d => string.Join(" ", d.mang.OrderBy(c => c.Trai).Select(c => c.Text))));
    }

    /// <summary>
    /// Orders the words top to bottom and adds a space only when the vertical gap exceeds 20% of
    /// the average word width; closer pieces are glued together as one word.
    /// </summary>
    private static string NoiChuDoc(List<Chu> mang)
    {
        List<Chu> d = mang.OrderBy(c => c.CenterY).ToList();
        double d2 = d.Average(c => c.Phai - c.Trai);
        var ket = new StringBuilder(d[0].Text);
        for (int a = 1; a < d.Count; a++)
        {
            if (Math.Min(Math.Abs(d[a].Tren - d[a - 1].Bottom), Math.Abs(d[a - 1].Tren - d[a].Bottom)) > 0.2 * d2)
                ket.Append(' ');
            ket.Append(d[a].Text);
        }
        return ket.ToString();
    }

    /// <summary>
    /// Needs at least 3 words, with at least 80% of them no longer than 2 characters (for 5 words,
    /// 4 short ones give 40 ≥ 40). The block must also be more than twice as tall as it is wide and
    /// narrower than 2.5 average word widths.
    /// </summary>
    private static bool LaChuXepDoc(List<Chu> mang)
    {
        if (mang.Count < 3 || mang.Count(c => c.Text.Length <= 2) * 10 < mang.Count * 8) return false;
        double rong = mang.Max(c => c.Phai) - mang.Min(c => c.Trai);
        return mang.Max(c => c.Bottom) - mang.Min(c => c.Tren) > 2 * rong && rong < 2.5 * mang.Average(c => c.Phai - c.Trai);
    }

    /// <summary>
    /// Pages are 1-based. The progress callback receives the current page and the total before each
    /// page is read, and cancellation is checked at the same point. A page that fails to load is
    /// skipped silently.
    /// </summary>
    public static KetQuaDoc ReadPriceDocument(string duongDan, Action<int, int>? tienTrinh = null, CancellationToken huy = default)
    {
        using PdfDocument tai = PdfDocument.Open(duongDan);
        var ketQua = new KetQuaDoc { SoTrang = tai.NumberOfPages };
        var ngucanh = new NguCanh();
        for (int so = 1; so <= tai.NumberOfPages; so++)
        {
            huy.ThrowIfCancellationRequested();
            tienTrinh?.Invoke(so, tai.NumberOfPages);
            Page trang;
            try { trang = tai.GetPage(so); }
            catch { continue; }
            // The title is searched only on the first 10 pages and only until one is found.
            if (ketQua.TieuDe.Length == 0 && so <= 10)
                (ketQua.TieuDe, ketQua.Subtitle) = TieuDeTrang(trang);
            if (DocTrang(trang, so, ngucanh, ketQua.Dong))
                ketQua.SoTrangCoBang++;
        }
        // Reports the highest zone number seen on any page.
        ketQua.SoVung = ngucanh.ZoneCount;
        (ketQua.Period, ketQua.PeriodText) = NhanKy(ketQua.TieuDe + " " + ketQua.Subtitle);
        if (ketQua.Period == null)
            (ketQua.Period, ketQua.PeriodText) = NhanKy(System.IO.Path.GetFileNameWithoutExtension(duongDan));
        // The later of the creation and modification dates is used when both exist, otherwise
        // whichever one exists. Any metadata error leaves NgayPdf unset.
        try
        {
            DocumentInformation info = tai.Information;
            DateTimeOffset? tao = info.GetCreatedDateTimeOffset();
            DateTimeOffset? sua = info.GetModifiedDateTimeOffset();
            ketQua.NgayPdf = tao.HasValue && sua.HasValue ? (tao.Value > sua.Value ? tao : sua) : (tao ?? sua);
        }
        catch { }
        return ketQua;
    }

    /// <summary>
    /// Groups the page's horizontal words into text lines the same way ChuTrongO does, then looks
    /// for the first line that starts with "BẢNG" and contains "GIÁ".
    /// </summary>
    private static (string TieuDe, string PhuDe) TieuDeTrang(Page trang)
    {
        var nhom = new List<(double yMin, double yMax, List<Chu> mang)>();
        foreach (Chu c in DsChu(trang).Where(c => !c.Doc).OrderBy(c => c.CenterY))
        {
            int o = nhom.FindIndex(d => c.CenterY >= d.yMin - 1 && c.CenterY <= d.yMax + 1);
            if (o >= 0)
                nhom[o] = (Math.Min(nhom[o].yMin, c.Tren), Math.Max(nhom[o].yMax, c.Bottom), nhom[o].mang.Append(c).ToList());
            else
                nhom.Add((c.Tren, c.Bottom, new List<Chu> { c }));
        }
        List<string> dong = nhom.OrderBy(d => d.yMin).Select(d => NoiChu(d.mang)).ToList();
        int dau = dong.FindIndex(d => d.StartsWith("BẢNG", StringComparison.Ordinal) && d.Contains("GIÁ", StringComparison.Ordinal));
        if (dau < 0)
            return ("", "");
        var tieuDe = new List<string> { dong[dau] };
        int i = dau + 1;
        // Up to two following lines are added to the title, but only while they do not start with
        // "(" or "STT" and a line starting with "(" appears among the next three.
        while (i < dong.Count && i <= dau + 2 && !dong[i].StartsWith('(') && !dong[i].StartsWith("STT", StringComparison.OrdinalIgnoreCase) && dong.Skip(i).Take(3).Any(d => d.StartsWith('(')))
            tieuDe.Add(dong[i++]);
        string phu = "";
        // The subtitle is the parenthesised line. It is extended with up to two more lines until a
        // ")" appears.
        if (i < dong.Count && dong[i].StartsWith('('))
        {
            phu = dong[i];
            for (int j = i + 1; j < dong.Count && j <= i + 2 && !phu.Contains(')'); j++)
                phu += " " + dong[j];
        }
        return (string.Join(" ", tieuDe), phu);
    }

    /// <summary>
    /// The period is returned as a month count, year × 12 + month; for example, "Tháng 3/2024"
    /// gives 2024 × 12 + 3 = 24291. A month outside 1–12 falls through to the quarter pattern.
    /// </summary>
    private static (int? Ky, string KyChu) NhanKy(string chu)
    {
        chu = chu.Normalize(NormalizationForm.FormC);
        Match ng = Thang.Match(chu);
        if (ng.Success && int.TryParse(ng.Groups[1].Value, out int thang) && thang >= 1 && thang <= 12)
        {
            int nam = int.Parse(ng.Groups[2].Value);
            return (nam * 12 + thang, $"Tháng {thang}/{nam}");
        }
        ng = Quy.Match(chu);
        if (ng.Success)
        {
            string q = ng.Groups[1].Value.ToUpperInvariant();
            // A quarter maps to its last month; for example, "II" in 2024 gives 2024 × 12 + 6 =
            // 24294.
            int so = q is "I" or "Ⅰ" ? 1 : q is "II" or "Ⅱ" ? 2 : q is "III" or "Ⅲ" ? 3 : 4;
            int nam = int.Parse(ng.Groups[2].Value);
            return (nam * 12 + so * 3, "Quý " + new[] { "", "I", "II", "III", "IV" }[so] + "/" + nam);
        }
        return (null, "");
    }

    /// <summary>
    /// Returns true when the page yields a table with both Name and Price columns. Rows are
    /// appended to danh, and ngucanh carries state between pages.
    /// </summary>
    private static bool DocTrang(Page trang, int soTrang, NguCanh ngucanh, List<DongGia> danh)
    {
        var bang = new TableLayout();
        (bang.RowLines, bang.ColumnLines) = LuoiBang(trang);
        // At least two rules each way are needed to bound even one cell.
        if (bang.RowLines.Count < 2 || bang.ColumnLines.Count < 2) return false;
        List<Chu> chu = DsChu(trang);
        bang.Left = bang.ColumnLines[0].Position;
        bang.Right = bang.ColumnLines[^1].Position;
        bang.ColumnXs = new List<double>();
        // Column edges closer than 2 points are collapsed so double-drawn borders do not create
        // empty slivers.
        foreach (CumDuong c in bang.ColumnLines)
        {
            if (bang.ColumnXs.Count == 0 || c.Position - bang.ColumnXs[^1] > 2)
                bang.ColumnXs.Add(c.Position);
        }
        bang.DataTop = double.NegativeInfinity;
        List<CotBang>? cot = null;
        // The anchor is the topmost "STT" word between the outer column rules. When none exists,
        // the default struct has a null Text.
        bang.AnchorWord = chu.Where(bang.IsTableMarker).OrderBy(c => c.Tren).FirstOrDefault();
        if (bang.AnchorWord.Text != null)
        {
            // The header's top is the highest rule above STT, within 70 points, that covers more
            // than half of the table width; without one, 2 points above STT is used.
            double tren = bang.RowLines.Where(bang.IsHeaderTopLine).Select(c => c.Position).DefaultIfEmpty(bang.AnchorWord.Tren - 2).Min();
            List<Chu> dauBang = chu.Where(c => c.Tren > tren && c.CenterY < bang.AnchorWord.CenterY + 70 && c.Text.Contains(ChuHangTieuDe, StringComparison.OrdinalIgnoreCase)).ToList();
            double duoi = dauBang.Count > 0 ? dauBang.Max(c => c.Bottom) : bang.AnchorWord.Bottom;
            // Data starts at the first wide rule at or below the lowest header word.
            CumDuong? vach = bang.RowLines.FirstOrDefault(c => c.Position >= duoi - 0.5 && c.CoverageRatio(bang.Left, bang.Right) > 0.5);
            if (vach != null)
            {
                bang.DataTop = vach.Position;
                cot = DoCotBang(bang.ColumnXs, chu.Where(c => c.CenterY > tren && c.CenterY < bang.DataTop).ToList());
            }
        }
        // Without a readable header, the page is treated as a continuation only if the previous
        // columns still line up with this page's edges.
        if (cot == null)
        {
            if (ngucanh.Columns == null || (cot = KhopCotCu(bang.ColumnXs, ngucanh.Columns)) == null)
                return false;
        }
        else if (ngucanh.Columns == null || !CungLoaiCot(cot, ngucanh.Columns))
        {
            // A header whose set of column kinds differs from the previous one starts a new table,
            // so headings, groups, carried values and the note range are all reset.
            ngucanh.TableLastItem = ngucanh.PreviousRow = null;
            ngucanh.MajorGroup = "";
            ngucanh.Unit = "";
            ngucanh.Title = "";
            ngucanh.Group = "";
            ngucanh.CarryColumns.Clear();
            ngucanh.CarryValues.Clear();
            ngucanh.GroupStart = danh.Count;
        }
        ngucanh.Columns = cot;
        // The column layout is stored before this check, so a later page can still match it even
        // when this page is rejected.
        if (!cot.Any(c => c.Loai == Cot.Name) || !cot.Any(c => c.Loai == Cot.Price)) return false;
        var dong = new List<double>();
        // Row rules are the clusters below the header that span at least 2% of the width, with
        // clusters within 1 point collapsed.
        foreach (CumDuong c in bang.RowLines.Where(bang.IsDataRowLine))
        {
            if (dong.Count == 0 || c.Position - dong[^1] > 1)
                dong.Add(c.Position);
        }
        if (dong.Count < 2) return false;
        // For each row and column boundary, the nearest cluster is used to measure how much of
        // each cell edge is actually ruled.
        List<CumDuong> doanD = dong.Select(bang.NearestRow).ToList();
        List<CumDuong> doanN = bang.ColumnXs.Select(bang.NearestColumn).ToList();
        int soDong = dong.Count - 1;
        bang.ColumnCount = bang.ColumnXs.Count - 1;
        // Each cell is indexed row × ColumnCount + column and starts as its own group.
        bang.GroupParents = Enumerable.Range(0, soDong * bang.ColumnCount).ToArray();
        for (int i = 0; i < soDong; i++)
        {
            for (int j = 0; j < bang.ColumnCount; j++)
            {
                // For example, if the rule above a cell covers only 40% of the column's width, 0.4
                // < 0.6 and the cell merges with the one above, as happens with a row-spanning
                // cell.
                if (i > 0 && doanD[i].CoverageRatio(bang.ColumnXs[j], bang.ColumnXs[j + 1]) < NguongNoi)
                    bang.Union((i - 1) * bang.ColumnCount + j, i * bang.ColumnCount + j);
                if (j > 0 && doanN[j].CoverageRatio(dong[i], dong[i + 1]) < NguongNoi)
                    bang.Union(i * bang.ColumnCount + j - 1, i * bang.ColumnCount + j);
            }
        }
        var gan = new Dictionary<int, List<Chu>>();
        foreach (Chu c in chu)
        {
            // Words on or outside the outer border are ignored. The others go to the group root of
            // the cell containing their centre.
            if (c.CenterY <= dong[0] || c.CenterY >= dong[^1] || c.CenterX <= bang.ColumnXs[0] || c.CenterX >= bang.ColumnXs[^1]) continue;
            int i = ViTri(dong, c.CenterY);
            int j = ViTri(bang.ColumnXs, c.CenterX);
            int o = bang.FindRoot(i * bang.ColumnCount + j);
            if (!gan.TryGetValue(o, out List<Chu>? mang))
                gan[o] = mang = new List<Chu>();
            mang.Add(c);
        }
        bang.CellTexts = gan.ToDictionary(k => k.Key, k => ChuTrongO(k.Value));
        // Records the first and last row covered by each merged cell; these decide continuation
        // and page-carry behaviour below.
        var dongDau = new Dictionary<int, int>();
        var dongCuoi = new Dictionary<int, int>();
        for (int i = 0; i < soDong; i++)
        {
            for (int j = 0; j < bang.ColumnCount; j++)
            {
                int g = bang.FindRoot(i * bang.ColumnCount + j);
                if (!dongDau.ContainsKey(g))
                    dongDau[g] = i;
                dongCuoi[g] = i;
            }
        }
        // Maps each column kind to its column index. Columns whose left edge does not match a
        // boundary within 2 are dropped, and for duplicate kinds the first is kept.
        bang.ColumnIndexes = cot.Where(c => c.Loai != Cot.PriceZone).Select(bang.ColumnKeyOf).Where(bang.IsValidColumnKey).GroupBy(t => t.Item1).ToDictionary(g => g.Key, g => g.First().Item2);
        List<(int Vung, int O)> vung = cot.Where(c => c.Loai == Cot.PriceZone).Select(bang.ZoneKeyOf).Where(bang.IsValidColumnKey).OrderBy(t => t.Item1).ToList();
        // soVung is the highest zone number, not the count, so the zone lists below are indexed by
        // zone number minus one.
        int soVung = vung.Count > 0 ? vung.Max(t => t.Vung) : 0;
        ngucanh.ZoneCount = Math.Max(ngucanh.ZoneCount, soVung);
        DongGia? cuoi = null;
        var coCuoi = new HashSet<Cot>();
        for (int hang = 0; hang < soDong; hang++)
        {
            // A row is skipped as a continuation when every mapped column is merged with the row
            // above, or when Name, Unit and Price all share the row above's cells. Kinds that are
            // missing both give -1 and therefore compare equal.
            if (hang > 0 && (bang.ColumnIndexes.Values.All(x => bang.FindRoot(hang * bang.ColumnCount + x) == bang.FindRoot((hang - 1) * bang.ColumnCount + x))
                || new[] { Cot.Name, Cot.Unit, Cot.Price }.All(x => bang.CellIndex(hang, x) == bang.CellIndex(hang - 1, x))))
                continue;
            string ten = bang.CellText(hang, Cot.Name), dvt = bang.CellText(hang, Cot.Unit), giaChu = bang.CellText(hang, Cot.Price);
            // An "as above" price copies the last recorded row's price, which may come from an
            // earlier page.
            long? gia = NhuTren.IsMatch(giaChu) ? ngucanh.PreviousRow?.Price : DocGia(giaChu);
            int oTen = bang.CellIndex(hang, Cot.Name), oDvt = bang.CellIndex(hang, Cot.Unit);
            // A row is data when its price parses, or when it has a name, a separate unit cell and
            // some price text.
            if (gia.HasValue || ten.Length > 0 && dvt.Length > 0 && oDvt != oTen && giaChu.Length > 0)
            {
                var moi = new DongGia
                {
                    Trang = soTrang, NhomLon = ngucanh.MajorGroup, Unit = ngucanh.Unit, TieuDe = ngucanh.Title, OrderNumber = bang.CellText(hang, Cot.Index), Nhom = bang.CellText(hang, Cot.Group), Name = ten, UnitOfMeasure = ChuanDvt(dvt),
                    TieuChuan = bang.CellText(hang, Cot.Standard), QuyCach = bang.CellText(hang, Cot.Spec), Manufacturer = bang.CellText(hang, Cot.Manufacturer), Origin = bang.CellText(hang, Cot.Origin),
                    DieuKien = bang.CellText(hang, Cot.Condition), VanChuyen = bang.CellText(hang, Cot.Transport), Note = bang.CellText(hang, Cot.Note), Region = bang.CellText(hang, Cot.Region),
                    Price = gia,
                    PriceNote = giaChu,
                };
                if (soVung > 0)
                {
                    // Zone v is stored at index v − 1; zones with no column stay null.
                    moi.GiaVung = Enumerable.Repeat<long?>(null, soVung).ToList();
                    foreach ((int v, int o) in vung)
                    {
                        string gv = bang.CellTextAt(hang, o);
                        moi.GiaVung[v - 1] = NhuTren.IsMatch(gv) ? ngucanh.PreviousRow?.GiaVung?.ElementAtOrDefault(v - 1) : DocGia(gv);
                    }
                }
                // "As above" text is replaced by the latest carried value for that column, or by
                // an empty string.
                foreach (Cot c in CotThuong)
                    if (NhuTren.IsMatch(LayO(moi, c)))
                        GanO(moi, c, ngucanh.CarryValues.GetValueOrDefault(c, ""));
                if (moi.Nhom.Length > ToiDaNhom)
                {
                    moi.Description = moi.Nhom;
                    moi.Nhom = "";
                }
                // A numbered row starts a new note range. When the table has a Group column, it
                // also clears the major heading, and clears the title too when no unit heading is
                // active.
                if (SoThuTu.IsMatch(moi.OrderNumber))
                {
                    ngucanh.GroupStart = danh.Count;
                    if (bang.ColumnIndexes.ContainsKey(Cot.Group))
                    {
                        ngucanh.MajorGroup = moi.NhomLon = "";
                        if (ngucanh.Unit.Length == 0)
                            ngucanh.Title = moi.TieuDe = "";
                    }
                }
                if (SoThuTu.IsMatch(moi.OrderNumber) && moi.Nhom.Length > 0)
                    ngucanh.Group = moi.Nhom;
                else if (moi.Nhom.Length == 0)
                    moi.Nhom = ngucanh.Group;
                // If the unit is empty and the Standard text looks like a unit, the value is moved
                // across.
                if (moi.UnitOfMeasure.Length == 0 && DonViTinh.IsMatch(moi.TieuChuan))
                    (moi.UnitOfMeasure, moi.TieuChuan) = (moi.TieuChuan, "");
                // Only for the first data row on a page: empty cells that begin at this page's top
                // row take the previous table's last values for columns whose cells reached the
                // bottom of the earlier page.
                if (cuoi == null && ngucanh.TableLastItem is DongGia truoc)
                    foreach (Cot c in ngucanh.CarryColumns)
                    {
                        int o = bang.CellIndex(hang, c);
                        if (o >= 0 && dongDau[o] == 0 && LayO(moi, c).Length == 0)
                            GanO(moi, c, LayO(truoc, c));
                    }
                danh.Add(moi);
                cuoi = moi;
                ngucanh.PreviousRow = moi;
                // Non-empty values from this row become the carry source for later "as above"
                // cells and heading rows.
                foreach (Cot c in CotThuong)
                {
                    if (bang.ColumnIndexes.ContainsKey(c))
                    {
                        string v = LayO(moi, c);
                        if (v != null && v.Length > 0)
                            ngucanh.CarryValues[c] = v;
                    }
                }
                // Collects the columns whose cell reaches this page's last row; these are the
                // candidates for the carry-over on the next page.
                coCuoi.Clear();
                foreach (Cot c in bang.ColumnIndexes.Keys)
                {
                    int o = bang.CellIndex(hang, c);
                    if (o >= 0 && dongCuoi[o] == soDong - 1)
                        coCuoi.Add(c);
                }
            }
            else
            {
                int oNhom = bang.CellIndex(hang, Cot.Group);
                // Group text counts only when the group cell starts on this row and is not merged
                // with the name cell.
                string nhom = oNhom >= 0 && oNhom != oTen && dongDau[oNhom] == hang ? bang.CellText(hang, Cot.Group) : "";
                if (nhom.Length > ToiDaNhom)
                    nhom = "";
                if (ten.Length > 0)
                {
                    // A heading row's non-name cells also update the carried values, except for
                    // "as above" markers.
                    foreach (Cot c in CotThuong)
                    {
                        int o = bang.CellIndex(hang, c);
                        if (c != Cot.Name && o >= 0 && o != oTen)
                        {
                            string v = bang.CellText(hang, c);
                            if (v.Length > 0 && !NhuTren.IsMatch(v))
                                ngucanh.CarryValues[c] = v;
                        }
                    }
                }
                if (ten.Length > 0)
                {
                    // The order number is ignored when its cell is merged with the name cell.
                    string stt = bang.CellIndex(hang, Cot.Index) != oTen ? bang.CellText(hang, Cot.Index) : "";
                    if (SoThuTu.IsMatch(stt) && bang.ColumnIndexes.ContainsKey(Cot.Group))
                        ngucanh.MajorGroup = "";
                    DocDongTieuMuc(ten, stt, ngucanh, danh);
                    if (nhom.Length > 0)
                        ngucanh.Group = nhom;
                }
                else if (nhom.Length > 0)
                    ngucanh.Group = nhom;
                else if (cuoi != null)
                {
                    foreach (Cot c in bang.ColumnIndexes.Keys)
                    {
                        if (c is Cot.Index or Cot.Group or Cot.Name or Cot.Price) continue;
                        int o = bang.CellIndex(hang, c);
                        if (o >= 0 && dongDau[o] == hang)
                        {
                            string them = bang.CellText(hang, c);
                            if (them.Length > 0)
                                GanO(cuoi, c, (LayO(cuoi, c) + " " + them).Trim());
                        }
                    }
                }
            }
        }
        // Stores what the next page needs to continue this table's merged cells.
        if (cuoi != null)
        {
            ngucanh.TableLastItem = cuoi;
            ngucanh.CarryColumns = coCuoi;
        }
        return true;
    }

    /// <summary>
    /// Classifies a non-data row by its name text. Note lines are appended, without duplicates, to
    /// every row from GroupStart onward. A leading "(" is ignored. The TienTo or Muc patterns give
    /// a major heading, or a title when a unit heading is active. DongDonVi gives a unit heading,
    /// and anything else becomes the title.
    /// </summary>
    private static void DocDongTieuMuc(string ten, string stt, NguCanh ngucanh, List<DongGia> danh)
    {
        if (DongGhiChu.IsMatch(ten))
        {
            for (int n = ngucanh.GroupStart; n < danh.Count; n++)
            {
                DongGia d = danh[n];
                if (d.GhiChuChung.Split('\n').Contains(ten)) continue;
                d.GhiChuChung = d.GhiChuChung.Length == 0 ? ten : d.GhiChuChung + "\n" + ten;
            }
            return;
        }
        // Callers pass only a non-empty name, so indexing the first character does not fail.
        if (ten[0] == '(') return;
        if (SoThuTu.IsMatch(stt))
            ngucanh.GroupStart = danh.Count;
        string muc = ten.TrimEnd(':', ' ');
        if (TienTo.IsMatch(stt) || Muc.Match(muc).Success)
        {
            Match m = Muc.Match(muc);
            // The Muc capture is used only when the order-number cell did not already mark the
            // heading.
            string tieu = m.Success && !TienTo.IsMatch(stt) ? m.Groups[2].Value.Trim() : muc;
            if (ngucanh.Unit.Length > 0)
            {
                ngucanh.Title = tieu;
            }
            else
            {
                ngucanh.MajorGroup = tieu;
                ngucanh.Title = "";
                ngucanh.Group = "";
                ngucanh.GroupStart = danh.Count;
            }
        }
        else if (DongDonVi.IsMatch(muc))
        {
            ngucanh.Unit = muc;
            ngucanh.Title = "";
            ngucanh.Group = "";
            ngucanh.GroupStart = danh.Count;
        }
        else
        {
            ngucanh.Title = muc;
        }
    }

    /// <summary>
    /// Labels each gap between consecutive column edges from the header words whose centres fall
    /// inside it, lowercased with vi-VN rules. Gaps without text get no column.
    /// </summary>
    private static List<CotBang>? DoCotBang(List<double> mep, List<Chu> chu)
    {
        var ketQua = new List<CotBang>();
        var dung = new HashSet<Cot>();
        for (int k = 0; k + 1 < mep.Count; k++)
        {
            string nhan = ChuTrongO(chu.Where(c => c.CenterX > mep[k] && c.CenterX < mep[k + 1]).ToList()).ToLower(CultureInfo.GetCultureInfo("vi-VN"));
            if (nhan.Length == 0) continue;
            Match m = CotVung.Match(nhan);
            if (m.Success)
                ketQua.Add(new CotBang(mep[k], mep[k + 1], Cot.PriceZone, int.Parse(m.Groups[1].Value)));
            else
            {
                foreach ((string tu, Cot loai) in TuKhoaCot)
                {
                    if (!nhan.Contains(tu)) continue;
                    // A second column of a kind already taken is skipped entirely rather than
                    // tested against later keywords.
                    if (!dung.Add(loai)) break;
                    ketQua.Add(new CotBang(mep[k], mep[k + 1], loai));
                    break;
                }
            }
        }
        // Tables with only regional prices use the lowest-numbered zone column as the main price
        // column.
        if (!dung.Contains(Cot.Price))
        {
            CotBang? vungDau = ketQua.Where(c => c.Loai == Cot.PriceZone).MinBy(c => c.Vung);
            if (vungDau != null)
                ketQua.Add(vungDau with { Loai = Cot.Price, Vung = 0 });
        }
        // Fewer than 3 labelled columns is taken as no usable header.
        return ketQua.Count < 3 ? null : ketQua;
    }

    /// <summary>
    /// Each previous column needs a left edge within 3 of a current edge and a right edge within 3
    /// of the next edge, and is then moved to the current positions. A single mismatch rejects the
    /// whole layout.
    /// </summary>
    private static List<CotBang>? KhopCotCu(List<double> mep, List<CotBang> cu)
    {
        var ketQua = new List<CotBang>();
        foreach (CotBang d in cu)
        {
            int t = mep.FindIndex(x => Math.Abs(x - d.Trai) < 3);
            if (t >= 0 && t + 1 < mep.Count && Math.Abs(mep[t + 1] - d.Phai) < 3)
                ketQua.Add(d with { Trai = mep[t], Phai = mep[t + 1] });
            else
                return null;
        }
        return !ketQua.Any(c => c.Loai == Cot.Name) || !ketQua.Any(c => c.Loai == Cot.Price) ? null : ketQua;
    }

    /// <summary>
    /// Compares the sorted lists of kinds, so order does not matter but repeated kinds do.
    /// </summary>
    private static bool CungLoaiCot(List<CotBang> van, List<CotBang> doi) =>
        van.Select(c => c.Loai).OrderBy(c => c).SequenceEqual(doi.Select(c => c.Loai).OrderBy(c => c));

    /// <summary>
    /// Returns the index of the interval containing g. For example, with edges [10, 50, 90] and g =
    /// 60, BinarySearch gives ~2, so the result is 1. Clamping keeps the index a valid cell even
    /// for values on the edges.
    /// </summary>
    private static int ViTri(List<double> mep, double g)
    {
        int k = mep.BinarySearch(g);
        if (k < 0)
            k = ~k - 1;
        return Math.Clamp(k, 0, mep.Count - 2);
    }

    /// <summary>
    /// For example, "1.250.000" becomes "1250000" and parses to 1250000, while "950" fails the
    /// four-digit minimum. Commas are not removed, so "1,250" returns null.
    /// </summary>
    private static long? DocGia(string chu)
    {
        chu = chu.Replace(" ", "").Replace(".", "");
        if (!ChuSoGia.IsMatch(chu)) return null;
        if (!long.TryParse(chu, out long gia)) return null;
        return gia;
    }

    private static string ChuanDvt(string chu)
    {
        Match m = DvtGhep.Match(chu);
        if (m.Success)
            return m.Groups[1].Value + m.Groups[2].Value;
        m = DvtDao.Match(chu);
        // When DvtDao matches, the captured year is placed before the leading text; otherwise the
        // text is returned unchanged.
        return m.Success ? m.Groups[2].Value + m.Groups[1].Value : chu;
    }

    /// <summary>
    /// Price, PriceZone and anything else unmapped read as an empty string, so carry logic treats
    /// them as blank.
    /// </summary>
    private static string LayO(DongGia dong, Cot cot) => cot switch
    {
        Cot.Index => dong.OrderNumber,
        Cot.Group => dong.Nhom,
        Cot.Name => dong.Name,
        Cot.Unit => dong.UnitOfMeasure,
        Cot.Standard => dong.TieuChuan,
        Cot.Spec => dong.QuyCach,
        Cot.Manufacturer => dong.Manufacturer,
        Cot.Origin => dong.Origin,
        Cot.Condition => dong.DieuKien,
        Cot.Transport => dong.VanChuyen,
        Cot.Note => dong.Note,
        Cot.Region => dong.Region,
        _ => "",
    };

    /// <summary>
    /// Index, Price and PriceZone have no case here, so assignments to them are ignored.
    /// </summary>
    private static void GanO(DongGia dong, Cot cot, string gt)
    {
        switch (cot)
        {
            case Cot.Group:
                dong.Nhom = gt;
                break;
            case Cot.Name:
                dong.Name = gt;
                break;
            case Cot.Unit:
                dong.UnitOfMeasure = gt;
                break;
            case Cot.Standard:
                dong.TieuChuan = gt;
                break;
            case Cot.Spec:
                dong.QuyCach = gt;
                break;
            case Cot.Manufacturer:
                dong.Manufacturer = gt;
                break;
            case Cot.Origin:
                dong.Origin = gt;
                break;
            case Cot.Condition:
                dong.DieuKien = gt;
                break;
            case Cot.Transport:
                dong.VanChuyen = gt;
                break;
            case Cot.Note:
                dong.Note = gt;
                break;
            case Cot.Region:
                dong.Region = gt;
                break;
        }
    }

    private static void ThemNet(PdfPoint dau, PdfPoint cuoi, ref PageGrid luoi)
    {
        // Flips y to top-down. Lines whose ends differ by less than 0.8 in y are horizontal, or in
        // x vertical. Diagonals are ignored, and horizontal segments are clipped to the page
        // width.
        double x1 = dau.X, x2 = cuoi.X, y1 = luoi.Height - dau.Y, y2 = luoi.Height - cuoi.Y;
        if (Math.Abs(y1 - y2) < 0.8)
        {
            double y = (y1 + y2) / 2;
            if (y < 0 || y > luoi.Height) return;
            double tu = Math.Max(0.0, Math.Min(x1, x2)), den = Math.Min(luoi.Width, Math.Max(x1, x2));
            // Pieces of 1 point or less after clipping are dropped.
            if (den - tu > 1.0)
                luoi.HorizontalLines.Add((y, tu, den));
        }
        else if (Math.Abs(x1 - x2) < 0.8)
        {
            double x = (x1 + x2) / 2;
            if (x < 0 || x > luoi.Width) return;
            double tu = Math.Max(0.0, Math.Min(y1, y2)), den = Math.Min(luoi.Height, Math.Max(y1, y2));
            if (den - tu > 1.0)
                luoi.VerticalLines.Add((x, tu, den));
        }
    }

    /// <summary>
    /// Joins a title line left to right. A gap wider than 3 average word heights splits it into
    /// clusters, and clusters with 2 characters or fewer are dropped unless every cluster is that
    /// short, which removes stray marks near the margins.
    /// </summary>
    private static string NoiChu(List<Chu> mang)
    {
        List<Chu> xep = mang.OrderBy(c => c.Trai).ToList();
        double khe = 3 * xep.Average(c => c.Bottom - c.Tren);
        var cum = new List<List<Chu>> { new List<Chu> { xep[0] } };
        for (int l = 1; l < xep.Count; l++)
        {
            if (xep[l].Trai - xep[l - 1].Phai > khe)
                cum.Add(new List<Chu>());
            cum[^1].Add(xep[l]);
        }
        List<List<Chu>> du = cum.Where(c => c.Sum(w => w.Text.Length) > 2).ToList();
        return string.Join(" ", (du.Count > 0 ? du : cum).SelectMany(c => c).Select(c => c.Text)).Trim();
    }

    /// <summary>
    /// One clustered rule: its averaged position, the number of raw lines merged into it, and its
    /// covered spans along the other axis.
    /// </summary>
    private sealed class CumDuong
    {
        public double Position;
        public int Count;
        public List<(double f1, double f2)> Segments = new();

        /// <summary>
        /// Assumes Segments are sorted and non-overlapping. For example, segments (0,30) and
        /// (50,100) over the range (20,80) cover 10 + 30 = 40 of 60, giving 0.667. An empty range
        /// returns 1, so it never causes a merge.
        /// </summary>
        public double CoverageRatio(double lo, double hi)
        {
            if (hi - lo <= 0) return 1.0;
            double phu = 0, vt = lo;
            foreach ((double f1, double f2) d in Segments)
            {
                double a = Math.Max(d.f1, vt), b = Math.Min(d.f2, hi);
                if (b > a) { phu += b - a; vt = b; }
                if (vt >= hi) break;
            }
            return phu / (hi - lo);
        }

        public double TongDai => Segments.Sum(d => d.f2 - d.f1);
    }

    /// <summary>
    /// A word in top-down coordinates: Tren is its top, Bottom its bottom, and Doc marks rotated
    /// text.
    /// </summary>
    private readonly record struct Chu(string Text, double Trai, double Phai, double Tren, double Bottom, bool Doc)
    {
        public double CenterX => (Trai + Phai) / 2;
        public double CenterY => (Tren + Bottom) / 2;
    }

    /// <summary>
    /// Vung is the zone number for PriceZone columns and 0 for all others.
    /// </summary>
    private sealed record CotBang(double Trai, double Phai, Cot Loai, int Vung = 0);

    /// <summary>
    /// Reading state kept across pages of the document.
    /// </summary>
    private sealed class NguCanh
    {
        public List<CotBang>? Columns;
        /// <summary>
        /// TableLastItem is the previous page's last data row, used for cells that continue across
        /// pages; PreviousRow is the latest row used for "as above" prices.
        /// </summary>
        public DongGia? TableLastItem, PreviousRow;
        /// <summary>
        /// GroupStart is the index in the output list from which note lines are applied.
        /// </summary>
        public int ZoneCount, GroupStart;
        public string MajorGroup = "", Unit = "", Title = "", Group = "";
        public HashSet<Cot> CarryColumns = new();
        public Dictionary<Cot, string> CarryValues = new();
    }

    /// <summary>
    /// Per-page table geometry and cell lookup. ColumnIndexes and CellTexts must be filled before
    /// the CellText helpers are used.
    /// </summary>
    private sealed class TableLayout
    {
        public double Left, Right;
        public Chu AnchorWord;
        public double DataTop;
        public List<CumDuong> RowLines = null!, ColumnLines = null!;
        public int[] GroupParents = [];
        public List<double> ColumnXs = null!;
        public int ColumnCount;
        public Dictionary<Cot, int> ColumnIndexes = null!;
        public Dictionary<int, string> CellTexts = null!;

        public bool IsTableMarker(Chu c) => c.Text.Equals("STT", StringComparison.OrdinalIgnoreCase) && c.CenterX >= Left && c.CenterX <= Right;
        public bool IsHeaderTopLine(CumDuong c) => c.Position < AnchorWord.Tren && c.Position > AnchorWord.CenterY - 70 && c.CoverageRatio(Left, Right) > 0.5;
        public bool IsDataRowLine(CumDuong c) => c.Position >= DataTop - 0.5 && c.CoverageRatio(Left, Right) > 0.02;
        public CumDuong NearestRow(double y) => RowLines.OrderBy(c => Math.Abs(c.Position - y)).First();
        public CumDuong NearestColumn(double x) => ColumnLines.OrderBy(c => Math.Abs(c.Position - x)).First();

        /// <summary>
        /// Path halving: each visited node is pointed to its grandparent while the walk climbs to
        /// the root.
        /// </summary>
        public int FindRoot(int o)
        {
            while (GroupParents[o] != o)
            {
                int cha = GroupParents[GroupParents[o]];
                GroupParents[o] = cha;
                o = cha;
            }
            return o;
        }

        public void Union(int a, int b)
        {
            a = FindRoot(a);
            b = FindRoot(b);
            // The smaller index becomes the root, so a merged cell is always keyed by its
            // top-left-most cell in row-major order.
            if (a != b) GroupParents[Math.Max(a, b)] = Math.Min(a, b);
        }

        public int FindColumnIndex(CotBang c) => ColumnXs.FindIndex(x => Math.Abs(x - c.Trai) < 2);
        public (Cot, int) ColumnKeyOf(CotBang c) => (c.Loai, FindColumnIndex(c));
        public bool IsValidColumnKey((Cot, int) t) => t.Item2 >= 0 && t.Item2 < ColumnCount;
        public (int, int) ZoneKeyOf(CotBang c) => (c.Vung, FindColumnIndex(c));
        public bool IsValidColumnKey((int, int) t) => t.Item2 >= 0 && t.Item2 < ColumnCount;
        /// <summary>
        /// Returns -1 when the table has no column of that kind.
        /// </summary>
        public int CellIndex(int hang, Cot cot) => !ColumnIndexes.TryGetValue(cot, out int o) ? -1 : FindRoot(hang * ColumnCount + o);

        public string CellText(int hang, Cot cot)
        {
            int o = CellIndex(hang, cot);
            return o >= 0 && CellTexts.TryGetValue(o, out string? s) ? s : "";
        }

        public string CellTextAt(int hang, int cot) => CellTexts.TryGetValue(FindRoot(hang * ColumnCount + cot), out string? s) ? s : "";
    }

    /// <summary>
    /// Raw rules collected by ThemNet as (position, start, end) in top-down coordinates, with page
    /// size used for clipping.
    /// </summary>
    private struct PageGrid
    {
        public double Height, Width;
        public List<(double tam, double f1, double f2)> HorizontalLines, VerticalLines;
    }
}
