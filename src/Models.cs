/*
 * Holds plain data with no logic. DongGia is one price row, with a single optional Price and an
 * optional list of per-region prices. KetQuaDoc gathers those rows with page counts, title, period
 * and a PDF date. String properties default to empty, so readers need no null checks on them.
 */
using System;
using System.Collections.Generic;

namespace TraGiaVatLieu;

/// <summary>Một dòng vật liệu / thiết bị trong bảng giá.</summary>
public sealed class DongGia
{
    public int Trang { get; set; } = 0;
    public string NhomLon { get; set; } = "";
    public string Unit { get; set; } = "";
    public string TieuDe { get; set; } = "";
    public string OrderNumber { get; set; } = "";
    public string Nhom { get; set; } = "";
    public string Name { get; set; } = "";
    public string UnitOfMeasure { get; set; } = "";
    public string TieuChuan { get; set; } = "";
    public string QuyCach { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Origin { get; set; } = "";
    public string DieuKien { get; set; } = "";
    public string VanChuyen { get; set; } = "";
    public string Note { get; set; } = "";
    public string Region { get; set; } = "";
    public string Description { get; set; } = "";
    public string GhiChuChung { get; set; } = "";
    /// <summary>
    /// Nullable, so a row can have no numeric price; PriceNote is a separate text field.
    /// </summary>
    public long? Price { get; set; }
    public string PriceNote { get; set; } = "";
    /// <summary>
    /// Null means the row has no regional list, and each entry may itself be null.
    /// </summary>
    public List<long?>? GiaVung { get; set; }
}

/// <summary>Kết quả đọc toàn bộ file PDF báo giá.</summary>
public sealed class KetQuaDoc
{
    public int SoTrang { get; set; }
    /// <summary>
    /// Get-only and created once, so callers add rows to this list rather than replacing it.
    /// </summary>
    public List<DongGia> Dong { get; } = new();
    public int SoVung { get; set; }        // số vùng giá mỗi dòng
    public string TieuDe { get; set; } = "";
    public string Subtitle { get; set; } = "";
    /// <summary>
    /// Nullable number kept alongside PeriodText, so the text can exist when no number is set.
    /// </summary>
    public int? Period { get; set; }
    public string PeriodText { get; set; } = "";
    public DateTimeOffset? NgayPdf { get; set; }
    public int SoTrangCoBang { get; set; }
}
