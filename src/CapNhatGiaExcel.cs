/*
 * Builds an in-memory price index from parsed source documents, then writes matched prices and
 * their provenance into a named sheet of an Excel workbook through late-bound COM automation.
 * SortSources puts the (KetQuaDoc, path) pairs newest first. BuildPriceTable records each positive
 * price under a normalized name, together with the source's position in that order.
 * UpdatePriceWorkbook opens the file in a hidden Excel instance, and UpdateSheet locates the
 * header row and calls LookupPrice for each data row; LookupPrice favours the lowest source
 * position, so the order passed to BuildPriceTable decides which file wins. Cleanup always runs
 * CloseWorkbook and QuitExcel, which release COM references and schedule a forced kill of the
 * Excel process if it lingers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AppResources = Resources.AppResources;

namespace TraGiaVatLieu;

public static class CapNhatGiaExcel
{
    /// <summary>
    /// Both templates are built in the static constructor from resource strings and are read-only
    /// afterwards.
    /// </summary>
    public static readonly MauExcel FallbackTemplate;
    public static readonly MauExcel PrimaryTemplate;
    public const string ExcelFileFilter = "File Excel (*.xls;*.xlsx;*.xlsm)|*.xls;*.xlsx;*.xlsm";
    /// <summary>
    /// Passed as the value of an application property, whose name comes from a resource, right
    /// after Excel is created.
    /// </summary>
    private const int ApplicationSettingValue = 3;
    /// <summary>
    /// Shared by NormalizeItemName and NormalizeUnit, which use different replacement strings, so
    /// item names and units are keyed consistently on both the index and lookup sides.
    /// </summary>
    private static readonly Regex NormalizeRegex;

    /// <summary>
    /// Maps Excel's main window handle to its process id, so QuitExcel can kill a process that does
    /// not exit.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    public static MauExcel GetTemplate(string ma)
    {
        // Any code other than the primary one, including null, gets the fallback template, because
        // string.Equals with null returns false here.
        if (!string.Equals(ma, PrimaryTemplate.Ma, StringComparison.OrdinalIgnoreCase))
            return FallbackTemplate;
        return PrimaryTemplate;
    }

    /// <summary>
    /// Only checks COM registration of the ProgID; no Excel process is started.
    /// </summary>
    public static bool CoExcel => Type.GetTypeFromProgID("Excel.Application") != null;

    public static List<(KetQuaDoc, string)> SortSources(IEnumerable<(KetQuaDoc, string)> ds)
    {
        // Sources without a Period sort last because of int.MinValue. Ties are broken by NgayPdf,
        // falling back to the file's local last-write time. For example, periods 5, null, 5 give
        // the two 5s first, the newer of them leading.
        return ds
            .OrderByDescending(x => x.Item1.Period.GetValueOrDefault(int.MinValue))
            .ThenByDescending(x => x.Item1.NgayPdf ?? new DateTimeOffset(File.GetLastWriteTime(x.Item2)))
            .ToList();
    }

    public static BangTra BuildPriceTable(IEnumerable<(KetQuaDoc, string)> nguonMoiTruoc, int vung)
    {
        var table = new BangTra { Vung = vung };
        // The position in the enumeration becomes the Nguon index into TenFile, so TenFile gains
        // one name per source even when none of its rows are kept.
        var fileIndex = 0;
        foreach (var (doc, path) in nguonMoiTruoc)
        {
            table.TenFile.Add(Path.GetFileNameWithoutExtension(path));
            foreach (var row in doc.Dong)
            {
                var regionalPrices = row.GiaVung;
                // A regional price is used only when GiaVung exists and vung is in range. For
                // example, vung 2 with three regional values reads GiaVung[2], while vung 3 falls
                // back to Price. A null regional entry skips the row instead of falling back.
                var isRegional = regionalPrices != null && vung >= 0 && vung < regionalPrices.Count;
                var price = isRegional ? row.GiaVung[vung] : row.Price;
                // Null, zero and negative prices are dropped, so the index holds only positive
                // values.
                if (price is not long value || value <= 0L) continue;
                var name = NormalizeItemName(row.Name);
                if (name.Length == 0) continue;
                if (!table.EntriesByName.TryGetValue(name, out var entries))
                    table.EntriesByName[name] = entries = new List<(string, long, int, int, bool)>();
                // One name can collect several entries, both within one file and across files;
                // LookupPrice chooses among them.
                entries.Add((NormalizeUnit(row.UnitOfMeasure), value, fileIndex, row.Trang, isRegional));
            }
            fileIndex++;
        }
        return table;
    }

    public static long? LookupPrice(BangTra table, string itemName, string unit, out bool hasMultiplePrices, out string source)
    {
        hasMultiplePrices = false;
        // The out parameter is assigned before any early return, so callers always receive a
        // string even when null is returned.
        source = AppResources.c();
        if (!table.EntriesByName.TryGetValue(NormalizeItemName(itemName), out var entries))
            return null;
        var normalizedUnit = NormalizeUnit(unit);
        // An empty unit on either side acts as a wildcard. Otherwise normalized units must be
        // equal.
        var matches = entries.Where(x => normalizedUnit.Length == 0 || x.DonVi.Length == 0 || x.DonVi == normalizedUnit).ToList();
        if (matches.Count == 0)
            return null;
        // Only entries from the lowest source index count, which after SortSources is the newest
        // document containing the item.
        var firstFile = matches.Min(x => x.Nguon);
        var inFirstFile = matches.Where(x => x.Nguon == firstFile).ToList();
        hasMultiplePrices = inFirstFile.Select(x => x.Gia).Distinct().Count() > 1;
        // Example: in that file, entries at 100 and 90 return 90 and set hasMultiplePrices. An
        // older file's 80 is ignored.
        var best = inFirstFile.MinBy(x => x.Gia);
        var origin = $"{table.TenFile[best.Nguon]}{AppResources.BD()}{best.Trang}";
        // Vung is shown one-based, and the suffix appears only when the chosen price came from
        // GiaVung.
        var region = best.TheoVung ? $"{AppResources.Bd()}{table.Vung + 1}" : AppResources.c();
        source = origin + region;
        return best.Gia;
    }

    public static string NormalizeItemName(string s)
    {
        // Steps: canonical composition, then invariant lower case, then regex replacement, then
        // trimming whitespace and trailing '.', ',' and ';'.
        return NormalizeRegex.Replace((s ?? AppResources.c()).Normalize(NormalizationForm.FormC).ToLowerInvariant(), AppResources.af()).Trim().TrimEnd('.', ',', ';');
    }

    public static string NormalizeUnit(string s)
    {
        var unit = NormalizeRegex.Replace((s ?? AppResources.c()).Normalize(NormalizationForm.FormC).ToLowerInvariant(), AppResources.c()).Trim('.');
        // Substring replacements run before the alias comparisons below, so those comparisons see
        // the substituted text.
        unit = unit.Replace(AppResources.BE(), AppResources.aK()).Replace(AppResources.Be(), AppResources.aJ());
        if (unit == AppResources.BF() || unit == AppResources.Bf() || unit == AppResources.BG() || unit == AppResources.Bg())
            return AppResources.BI();
        if (unit == AppResources.BH())
            return AppResources.Bi();
        if (unit == AppResources.Bh())
            return AppResources.BJ();
        return unit;
    }

    public static KetQuaCapNhat UpdatePriceWorkbook(string path, BangTra table, MauExcel template)
    {
        var excelType = Type.GetTypeFromProgID("Excel.Application")
            ?? throw new InvalidOperationException("Máy này chưa cài/đăng ký Excel, không dùng được nút cập nhật Excel.");
        // An exclusive read-write open that fails with IOException means another process holds the
        // file. The check happens before Excel is started, so nothing needs cleanup at this point.
        try { File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose(); }
        catch (IOException)
        {
            throw new InvalidOperationException("Bấm chưa nhận: file \"" + Path.GetFileName(path) + "\" còn đang mở trong Excel (hoặc đám mây đang đồng bộ). Đóng hẳn file đó rồi bấm lại.");
        }
        object? excel = null;
        object? workbooks = null;
        object? workbook = null;
        var pid = 0;
        try
        {
            excel = Activator.CreateInstance(excelType) ?? throw new InvalidOperationException("Máy từ chối cho PowerShell/Console tạo Excel.");
            // Excel stays hidden with prompts off, because any modal dialog would block the
            // automation calls.
            excel.GetType().InvokeMember("Visible", BindingFlags.SetProperty, null, excel, new object[] { false });
            excel.GetType().InvokeMember("DisplayAlerts", BindingFlags.SetProperty, null, excel, new object[] { false });
            excel.GetType().InvokeMember(AppResources.Bm(), BindingFlags.SetProperty, null, excel, new object[] { false });
            excel.GetType().InvokeMember(AppResources.BN(), BindingFlags.SetProperty, null, excel, new object[] { ApplicationSettingValue });
            // The process id is captured immediately, so the catch path can still schedule a kill.
            pid = GetExcelProcessId(excel);
            workbooks = excel.GetType().InvokeMember("Workbooks", BindingFlags.GetProperty, null, excel, null)!;
            // The second positional argument of Workbooks.Open is UpdateLinks; 0 is passed for it.
            workbook = workbooks.GetType().InvokeMember("Open", BindingFlags.InvokeMethod, null, workbooks, new object[] { path, 0 })!;
            // When this boolean workbook property, whose name comes from a resource, is true, the
            // update is refused before any cell is changed.
            if ((bool)workbook.GetType().InvokeMember(AppResources.Bo(), BindingFlags.GetProperty, null, workbook, null)!)
                throw new InvalidOperationException(AppResources.BP() + Path.GetFileName(path) + AppResources.Bp());
            var result = UpdateSheet(workbook, table, template);
            // A failure to set this property is ignored, so the save still runs.
            try
            {
                workbook.GetType().InvokeMember(AppResources.BQ(), BindingFlags.SetProperty, null, workbook, new object[] { false });
            }
            catch
            {
            }
            workbook.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, workbook, null);
            // The success path and the catch path both close and quit; the catch then rethrows the
            // original exception.
            CloseWorkbook(workbook);
            QuitExcel(excel, workbooks, workbook, pid);
            return result;
        }
        catch
        {
            CloseWorkbook(workbook);
            QuitExcel(excel, workbooks, workbook, pid);
            throw;
        }
    }

    private static KetQuaCapNhat UpdateSheet(object workbook, BangTra table, MauExcel template)
    {
        object Get(object target, string name) => target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, null)!;
        void Set(object target, string name, object? value) => target.GetType().InvokeMember(name, BindingFlags.SetProperty, null, target, new[] { value });
        void Copy(object range, object destination) => range.GetType().InvokeMember("Copy", BindingFlags.InvokeMethod, null, range, new[] { destination });

        object? found = null;
        // Sheet names are trimmed and compared case-insensitively, and the first match is used.
        foreach (object candidate in (IEnumerable)Get(workbook, "Sheets"))
        {
            if (string.Equals(((string)Get(candidate, "Name")).Trim(), template.TenSheet, StringComparison.OrdinalIgnoreCase))
            {
                found = candidate;
                break;
            }
        }
        var sheet = found ?? throw new InvalidOperationException("Không thấy sheet \"" + template.TenSheet + "\" trong file " + template.TenHienThi + AppResources.BT());

        object Cells(int row, int column) => sheet.GetType().InvokeMember("Cells", BindingFlags.GetProperty, null, sheet, new object[] { row, column })!;
        object Range(object from, object to) => sheet.GetType().InvokeMember("Range", BindingFlags.GetProperty, null, sheet, new[] { from, to })!;
        object Column(int index) => sheet.GetType().InvokeMember("Columns", BindingFlags.GetProperty, null, sheet, new object[] { index })!;

        var usedRange = Get(sheet, "UsedRange");
        var firstRow = (int)Get(usedRange, "Row");
        var firstColumn = (int)Get(usedRange, "Column");
        var rowCount = (int)Get(Get(usedRange, "Rows"), "Count");
        var columnCount = (int)Get(Get(usedRange, "Columns"), "Count");
        // UsedRange.Value is read in a single COM call. A single-cell range returns a scalar
        // instead of an array, so it is wrapped into a 1×1 array.
        var values = usedRange.GetType().InvokeMember("Value", BindingFlags.GetProperty, null, usedRange, null) as object?[,];
        if (values == null)
        {
            values = new object?[1, 1];
            values[0, 0] = usedRange.GetType().InvokeMember("Value", BindingFlags.GetProperty, null, usedRange, null);
        }
        var rowBase = values.GetLowerBound(0);
        var columnBase = values.GetLowerBound(1);

        // Converts sheet coordinates to array indices. Example: a used range starting at B3 with a
        // 1-based array maps cell (5,4) to values[3,3].
        string CellText(int row, int column) => Convert.ToString(values[rowBase + row - firstRow, columnBase + column - firstColumn]) ?? AppResources.c();

        var headerRow = 0;
        var sttColumn = 0;
        var unitColumn = 0;
        var priceColumn = 0;
        var newColumn = 0;
        var lastHeaderColumn = 0;
        var sourceColumn = 0;
        var descriptionColumn = 0;
        // Only the first 30 rows of the used range are searched. The break leaves the inner loop,
        // and the headerRow check stops the outer one.
        for (var row = firstRow; row < firstRow + Math.Min(rowCount, 30) && headerRow == 0; row++)
            for (var column = firstColumn; column < firstColumn + columnCount; column++)
            {
                var text = NormalizeItemName(CellText(row, column));
                if (text == AppResources.BX() || text == AppResources.aq())
                {
                    headerRow = row;
                    sttColumn = column;
                    break;
                }
            }
        if (headerRow == 0) throw new InvalidOperationException("Đọc tiêu đề cột không ra tiêu đề dòng liền với \"STT\" trong sheet \"" + template.TenSheet + AppResources.BY());

        // Tests run in a fixed order per header: new column, source column, first unit prefix,
        // first description prefix, then price templates. A header therefore takes the first role
        // it matches.
        var bestRank = int.MaxValue;
        for (var column = firstColumn; column < firstColumn + columnCount; column++)
        {
            var header = NormalizeItemName(CellText(headerRow, column));
            if (header.Length > 0) lastHeaderColumn = column;
            if (header == NormalizeItemName(template.TenCotMoi)) newColumn = column;
            else if (header == NormalizeItemName(template.TenCotNguon)) sourceColumn = column;
            else if (unitColumn == 0 && header.StartsWith(AppResources.ar())) unitColumn = column;
            else if (descriptionColumn == 0 && header.StartsWith(AppResources.av()) && !header.StartsWith(AppResources.By())) descriptionColumn = column;
            else if (!header.EndsWith(AppResources.BZ()))
            {
                var index = Array.FindIndex(template.CotGiaMau, prefix => header.StartsWith(prefix));
                if (index >= 0)
                {
                    // An exact header ranks above a longer header that only starts with the same
                    // prefix, and earlier template prefixes outrank later ones. With CotGiaMau
                    // [a,b], a header "a x" ranks 1 and beats an exact "b" at rank 2. On equal
                    // ranks the leftmost column wins.
                    var rank = index * 2 + (header != template.CotGiaMau[index] ? 1 : 0);
                    if (rank < bestRank)
                    {
                        priceColumn = column;
                        bestRank = rank;
                    }
                }
            }
        }

        // The header's height in rows comes from a range obtained through a property of the STT
        // header cell, with a minimum of 1. Data starts below that block.
        var headerRows = Math.Max(1, (int)Get(Get(Get(Cells(headerRow, sttColumn), AppResources.Bz()), "Rows"), "Count"));
        var dataStart = headerRow + headerRows;

        var result = new KetQuaCapNhat();
        result.TenSheet = (string)Get(sheet, "Name");
        result.CotMoi = newColumn == 0;
        if (newColumn == 0) newColumn = lastHeaderColumn + 1;
        // Example: lastHeaderColumn 8 with the new column found at 5 puts the source column at 9.
        // When the new column was appended at 9, the source column goes to 10.
        if (sourceColumn == 0) sourceColumn = newColumn + 1 <= lastHeaderColumn ? lastHeaderColumn + 1 : newColumn + 1;
        result.Cot = ToColumnLetters(newColumn);
        result.CotNguon = ToColumnLetters(sourceColumn);
        var lastRow = firstRow + rowCount - 1;
        var dataCount = Math.Max(0, lastRow - dataStart + 1);
        // At least one row is allocated so the arrays are valid with no data rows; they are
        // written back only when dataCount > 0.
        var prices = new object?[Math.Max(1, dataCount), 1];
        var sources = new object?[Math.Max(1, dataCount), 1];
        var seen = new HashSet<string>();
        for (var row = dataStart; row <= lastRow; row++)
        {
            var name = CellText(row, descriptionColumn > 0 ? descriptionColumn : sttColumn).Trim();
            if (name.Length == 0) continue;
            var unit = unitColumn > 0 ? CellText(row, unitColumn).Trim() : AppResources.c();
            // When a unit column exists, rows with a blank unit are neither counted nor priced.
            if (unitColumn > 0 && unit.Length == 0) continue;
            result.SoDongCoTen++;
            var price = LookupPrice(table, name, unit, out var hasMultiplePrices, out var source);
            if (!price.HasValue) continue;
            // Array positions are offsets from dataStart. Rows without a match stay null in the
            // block written back.
            prices[row - dataStart, 0] = (double)price.Value;
            sources[row - dataStart, 0] = source;
            result.SoDongCoGia++;
            // The seen set keeps each normalized name and unit pair to a single NhieuGia entry.
            if (hasMultiplePrices && seen.Add(NormalizeItemName(name) + "|" + NormalizeUnit(unit)))
                result.NhieuGia.Add(name + " — " + unit + AppResources.bB());
        }

        var headerEnd = dataStart - 1;
        if (priceColumn > 0)
        {
            // Copying the template price column first carries its formatting over. The values are
            // overwritten afterwards, so swapping the order would lose the new prices.
            Copy(Range(Cells(headerRow, priceColumn), Cells(headerEnd, priceColumn)), Cells(headerRow, newColumn));
            if (dataCount > 0)
                Copy(Range(Cells(dataStart, priceColumn), Cells(lastRow, priceColumn)), Cells(dataStart, newColumn));
            Set(Column(newColumn), "ColumnWidth", Get(Column(priceColumn), "ColumnWidth"));
        }
        Set(Cells(headerRow, newColumn), "Value", template.TenCotMoi);
        if (dataCount > 0)
            Set(Range(Cells(dataStart, newColumn), Cells(lastRow, newColumn)), "Value", prices);

        var formatColumn = descriptionColumn > 0 ? descriptionColumn : sttColumn;
        var headerSource = priceColumn > 0 ? priceColumn : formatColumn;
        // The source column takes its header style from the price column when there is one, and
        // its body style from the description column, falling back to the STT column.
        Copy(Range(Cells(headerRow, headerSource), Cells(headerEnd, headerSource)), Cells(headerRow, sourceColumn));
        if (dataCount > 0)
            Copy(Range(Cells(dataStart, formatColumn), Cells(lastRow, formatColumn)), Cells(dataStart, sourceColumn));
        // The width is at least 45 so the provenance text stays readable.
        Set(Column(sourceColumn), "ColumnWidth", Math.Max(45d, (double)Get(Column(formatColumn), "ColumnWidth")));
        Set(Cells(headerRow, sourceColumn), "Value", template.TenCotNguon);
        if (dataCount > 0)
            Set(Range(Cells(dataStart, sourceColumn), Cells(lastRow, sourceColumn)), "Value", sources);
        return result;
    }

    public static string ToColumnLetters(int column)
    {
        var letters = new StringBuilder();
        // Bijective base 26. Example: 28 gives (27 % 26 = 1, 'B'), then column = 1 gives 'A', so
        // the result is "AB". Zero or a negative value yields an empty string.
        for (; column > 0; column = (column - 1) / 26)
            letters.Insert(0, (char)('A' + (column - 1) % 26));
        return letters.ToString();
    }

    private static void CloseWorkbook(object? workbook)
    {
        // Errors are swallowed so cleanup carries on to QuitExcel.
        try
        {
            if (workbook != null)
                workbook.GetType().InvokeMember(AppResources.bD(), BindingFlags.InvokeMethod, null, workbook, new object[] { false });
        }
        catch (Exception)
        {
        }
    }

    private static void QuitExcel(object? excel, object? workbooks, object? workbook, int processId)
    {
        try
        {
            if (excel != null)
                excel.GetType().InvokeMember("Quit", BindingFlags.InvokeMethod, null, excel, null);
        }
        catch (Exception)
        {
        }
        // Child objects are released before the application, and GC.Collect then finalizes any
        // remaining runtime callable wrappers.
        ReleaseComObject(workbook);
        ReleaseComObject(workbooks);
        ReleaseComObject(excel);
        GC.Collect();
        KillAfterTimeout(processId);
    }

    private static int GetExcelProcessId(object excel)
    {
        try
        {
            // The window handle is read as an int from an application property whose name comes
            // from a resource.
            nint handle = new IntPtr((int)excel.GetType().InvokeMember(AppResources.bE(), BindingFlags.GetProperty, null, excel, null)!);
            if (handle == IntPtr.Zero)
                return 0;
            GetWindowThreadProcessId(handle, out var processId);
            return (int)processId;
        }
        catch (Exception)
        {
            // A return of 0 turns off the later forced kill.
            return 0;
        }
    }

    private static void KillAfterTimeout(int processId)
    {
        if (processId == 0)
            return;
        // The kill runs in the background and the caller does not wait for it. Excel gets 15 s to
        // exit on its own, then it is killed and given 3 s more.
        Task.Run(() =>
        {
            try
            {
                using var process = Process.GetProcessById(processId);
                if (process.WaitForExit(15000))
                    return;
                process.Kill();
                process.WaitForExit(3000);
            }
            catch (ArgumentException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        });
    }

    static CapNhatGiaExcel()
    {
        FallbackTemplate = new MauExcel
        {
            Ma = AppResources.be(),
            TenHienThi = AppResources.bF(),
            TenSheet = AppResources.bf(),
            TenCotMoi = AppResources.bG(),
            TenCotNguon = AppResources.bg(),
            CotGiaMau = new[] { AppResources.bH() },
        };
        PrimaryTemplate = new MauExcel
        {
            Ma = AppResources.bh(),
            TenHienThi = AppResources.bI(),
            TenSheet = AppResources.bi(),
            TenCotMoi = AppResources.bJ(),
            TenCotNguon = AppResources.bj(),
            CotGiaMau = new[] { AppResources.bK(), AppResources.bk(), AppResources.bL(), AppResources.aX() },
        };
        NormalizeRegex = new Regex(AppResources.bl(), RegexOptions.Compiled);
    }

    internal static void ReleaseComObject(object? comObject)
    {
        if (comObject == null)
            return;
        try
        {
            // FinalReleaseComObject drops every reference held by the wrapper. ArgumentException,
            // raised for a non-COM object, is ignored.
            Marshal.FinalReleaseComObject(comObject);
        }
        catch (ArgumentException)
        {
        }
    }
}
