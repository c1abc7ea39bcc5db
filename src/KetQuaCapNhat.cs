using System.Collections.Generic;

namespace TraGiaVatLieu;

/// <summary>Kết quả ghi một sheet.</summary>
public sealed class KetQuaCapNhat
{
    /// <summary>Tên sheet đã ghi.</summary>
    public string TenSheet { get; set; } = "";
    /// <summary>Tên cột đích (vừa tìm thấy hoặc vừa tạo).</summary>
    public string Cot { get; set; } = "";
    /// <summary>Cột nguồn được chọn.</summary>
    public string CotNguon { get; set; } = "";
    /// <summary>True khi chương trình vừa TẠO cột mới.</summary>
    public bool CotMoi { get; set; }
    /// <summary>
    /// Count of rows that had a name.
    /// </summary>
    public int SoDongCoTen { get; set; }
    /// <summary>
    /// Count of rows that received a price.
    /// </summary>
    public int SoDongCoGia { get; set; }

    /// <summary>
    /// Always starts empty and is only added to, never replaced.
    /// </summary>
    public List<string> NhieuGia { get; } = [];
}
