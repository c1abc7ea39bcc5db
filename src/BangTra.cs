using System;
using System.Collections.Generic;

namespace TraGiaVatLieu;

/// <summary>Một bảng tra đã nạp, có thể gộp từ vài file.</summary>
public sealed class BangTra
{
    /// <summary>Tên hàng → danh sách (Gia, Nguon, Vung, Chi, GheBan).</summary>
    internal Dictionary<string, List<(string Gia, long Nguon, int Vung, int Chi, bool GheBan)>> EntriesByFile { get; } = new(StringComparer.Ordinal);
    /// <summary>Tên các file nguồn đã gộp vào.</summary>
    internal List<string> TenFile { get; } = new();

    /// <summary>
    /// Defaults to 0 until set; the value is stored with the table and applies to the whole merged
    /// table.
    /// </summary>
    internal int Vung { get; set; } = 0;
}
