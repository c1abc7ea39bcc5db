using System;
using System.Collections.Generic;

namespace TraGiaVatLieu;

/// <summary>Một bảng tra đã nạp, có thể gộp từ vài file.</summary>
public sealed class BangTra
{
    /// <summary>Tên hàng → danh sách (DonVi, Gia, Nguon, Trang, TheoVung).</summary>
    internal Dictionary<string, List<(string DonVi, long Gia, int Nguon, int Trang, bool TheoVung)>> EntriesByName { get; } = new(StringComparer.Ordinal);
    /// <summary>Tên các file nguồn đã gộp vào.</summary>
    internal List<string> TenFile { get; } = new();

    /// <summary>
    /// Defaults to 0 until set; the value is stored with the table and applies to the whole merged
    /// table.
    /// </summary>
    internal int Vung { get; set; } = 0;
}
