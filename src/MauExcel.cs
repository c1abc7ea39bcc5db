namespace TraGiaVatLieu;

/// <summary>
/// Một "mẫu" ghi đơn giá vào file Excel: tên hiển thị trong giao diện, tên sheet, tên cột mới,
/// và các tên cột GIÁ MẪU (dùng riêng để *dò* xem file thuộc mẫu nào).
/// </summary>
public sealed class MauExcel
{
    /// <summary>Mã để chương trình nhận diện.</summary>
    public string Ma { get; init; } = "";
    /// <summary>
    /// Text shown in the interface, separate from Ma, which the program matches on.
    /// </summary>
    public string TenHienThi { get; init; } = "";
    public string TenSheet { get; init; } = "";
    public string TenCotMoi { get; init; } = "";
    /// <summary>Cột NGUỒN mà cột mới được chép theo.</summary>
    public string TenCotNguon { get; init; } = "";
    /// <summary>
    /// Used only to detect which template a file belongs to, and never written; empty by default,
    /// so nothing is matched through it.
    /// </summary>
    public string[] CotGiaMau { get; init; } = [];
}
