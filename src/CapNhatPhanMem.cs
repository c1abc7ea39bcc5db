using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TraGiaVatLieu;

/// <summary>Một bản phát hành đọc từ nguồn cập nhật.</summary>
public sealed class BanPhatHanh
{
    public string Name { get; init; } = "";
    /// <summary>May be empty.</summary>
    public string Notes { get; init; } = "";
    public Version ParsedVersion { get; init; }
    /// <summary>Where InstallUpdateAsync downloads the release's package from.</summary>
    public Uri PackageUrl { get; init; }
}

/// <summary>Một lần báo tiến trình cập nhật; phần trăm từ 0 đến 100.</summary>
public sealed class TienDoCapNhat
{
    public string NhanTong { get; init; } = "";
    public double PhanTramTong { get; init; }
    public string NhanBuoc { get; init; } = "";
    public double PhanTramBuoc { get; init; }
}

/// <summary>
/// Cập nhật phần mềm: đọc nguồn cập nhật (JSON: name, version, notes, package — the package's
/// address, relative to the feed), tải gói về cạnh file chương trình rồi thay vào chỗ nó.
/// </summary>
public static class CapNhatPhanMem
{
    /// <summary>The old program file, set aside while the new one takes its place.</summary>
    private const string DuoiCu = ".capnhat-cu";
    /// <summary>A download in progress, or one that did not finish.</summary>
    private const string DuoiTai = ".capnhat-tai";
    private static readonly HttpClient Http = new HttpClient();

    private sealed record NguonCapNhat(string Name, string Version, string Notes, string Package);

    public static Version PhienBanHienTai => typeof(CapNhatPhanMem).Assembly.GetName().Version;

    public static string FormatVersion(Version version) => $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";

    /// <summary>
    /// Gives the feed's release when it is newer than this program, else null. A null feed means
    /// the setting TRAGIA_UPDATE_FEED, or the update server's own address.
    /// </summary>
    public static async Task<BanPhatHanh> CheckForUpdateAsync(string feed, CancellationToken huy)
    {
        var diaChi = new Uri(feed ?? Environment.GetEnvironmentVariable("TRAGIA_UPDATE_FEED") ?? "https://update.example/feed.json");
        NguonCapNhat nguon = await Http.GetFromJsonAsync<NguonCapNhat>(diaChi, huy);
        Version v = Version.Parse(nguon.Version);
        // Missing parts count as 0, so "1.2" and "1.2.0.0" are the same version.
        v = new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        if (v <= PhienBanHienTai)
            return null;
        return new BanPhatHanh { Name = nguon.Name ?? "", Notes = nguon.Notes ?? "", ParsedVersion = v, PackageUrl = new Uri(diaChi, nguon.Package) };
    }

    /// <summary>
    /// Downloads the package beside targetPath, then sets the old file aside and puts the package in
    /// its place. A failure leaves targetPath as it was.
    /// </summary>
    public static async Task InstallUpdateAsync(BanPhatHanh release, string targetPath, IProgress<TienDoCapNhat> progress, CancellationToken huy)
    {
        string tai = targetPath + DuoiTai, cu = targetPath + DuoiCu;
        string nhanTong = "Cập nhật lên bản " + FormatVersion(release.ParsedVersion);
        using (HttpResponseMessage traLoi = await Http.GetAsync(release.PackageUrl, HttpCompletionOption.ResponseHeadersRead, huy))
        {
            traLoi.EnsureSuccessStatusCode();
            long? tong = traLoi.Content.Headers.ContentLength;
            await using Stream vao = await traLoi.Content.ReadAsStreamAsync(huy);
            await using FileStream ra = File.Create(tai);
            var dem = new byte[81920];
            long da = 0;
            int n;
            while ((n = await vao.ReadAsync(dem, huy)) > 0)
            {
                await ra.WriteAsync(dem.AsMemory(0, n), huy);
                da += n;
                // Without a length the step stays at 0 until the download ends.
                double buoc = tong > 0 ? 100.0 * da / tong.Value : 0;
                progress?.Report(new TienDoCapNhat { NhanTong = nhanTong, PhanTramTong = buoc * 0.9, NhanBuoc = "Đang tải gói cập nhật", PhanTramBuoc = buoc });
            }
        }
        progress?.Report(new TienDoCapNhat { NhanTong = nhanTong, PhanTramTong = 90, NhanBuoc = "Đang thay file chương trình", PhanTramBuoc = 0 });
        File.Move(targetPath, cu, true);
        try
        {
            File.Move(tai, targetPath);
        }
        catch
        {
            File.Move(cu, targetPath);
            throw;
        }
        progress?.Report(new TienDoCapNhat { NhanTong = nhanTong, PhanTramTong = 100, NhanBuoc = "Đang thay file chương trình", PhanTramBuoc = 100 });
    }

    /// <summary>
    /// Deletes what InstallUpdateAsync leaves in folder: old program files set aside and unfinished
    /// downloads. A file still in use stays until the next start.
    /// </summary>
    public static void DeleteMatchingFiles(string folder)
    {
        foreach (string tep in Directory.EnumerateFiles(folder).Where(t => t.EndsWith(DuoiCu) || t.EndsWith(DuoiTai)).ToList())
        {
            try
            {
                File.Delete(tep);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>Opens a file or program through the shell.</summary>
    public static void OpenPath(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
}
