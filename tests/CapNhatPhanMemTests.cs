/*
 * The update tests run the real CheckForUpdateAsync and InstallUpdateAsync against a
 * LoopbackServer that serves feeds and a package. The install happens in a temporary folder
 * holding a fake program file and an unrelated note. The tests check the replaced file, the last
 * progress report and what DeleteMatchingFiles removes, and they check that a failed download
 * leaves the program file untouched.
 */
using System.Text;
using System.Text.Json;
using TraGiaVatLieu;
using Xunit;

public class CapNhatPhanMemTests
{
    /// <summary>
    /// Keeps every progress report in order so the last one can be checked.
    /// </summary>
    private sealed class Reports : IProgress<TienDoCapNhat>
    {
        public readonly List<TienDoCapNhat> All = [];
        public void Report(TienDoCapNhat value) => All.Add(value);
    }

    private static readonly byte[] Package = Encoding.UTF8.GetBytes("chương trình mới");

    private static LoopbackServer UpdateServer() => new(async context =>
    {
        Version current = CapNhatPhanMem.PhienBanHienTai;
        string version = context.Request.Url!.AbsolutePath switch
        {
            "/moi.json" => $"{current.Major}.{current.Minor + 1}",
            "/cu.json" => current.ToString(),
            _ => null,
        };
        byte[] body = version != null
            ? JsonSerializer.SerializeToUtf8Bytes(new { name = "Tra giá", version, notes = "", package = "goi/TraGiaVatLieu.exe" })
            : context.Request.Url.AbsolutePath == "/goi/TraGiaVatLieu.exe" ? Package : null;
        if (body == null)
            context.Response.StatusCode = 404;
        else
            await context.Response.OutputStream.WriteAsync(body);
    });

    /// <summary>
    /// The note file matches neither leftover suffix, so the cleanup must keep it.
    /// </summary>
    private static string TempFolder(out string target)
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        target = Path.Combine(folder, "TraGiaVatLieu.exe");
        File.WriteAllText(target, "chương trình cũ");
        File.WriteAllText(Path.Combine(folder, "ghi-chu.txt"), "");
        return folder;
    }

    [Fact]
    public async Task NewerReleaseIsInstalledInPlaceOfTheTargetAndItsLeftoversDeleted()
    {
        using LoopbackServer server = UpdateServer();
        Assert.Null(await CapNhatPhanMem.CheckForUpdateAsync(server.Address + "cu.json", default));
        BanPhatHanh release = await CapNhatPhanMem.CheckForUpdateAsync(server.Address + "moi.json", default);
        string folder = TempFolder(out string target);
        var reports = new Reports();

        await CapNhatPhanMem.InstallUpdateAsync(release, target, reports, default);

        Assert.Equal(Package, File.ReadAllBytes(target));
        Assert.Equal(100, reports.All[^1].PhanTramTong);
        // The three files are the new program, the old one set aside and the note. The download
        // file itself was moved into place.
        Assert.Equal(3, Directory.GetFiles(folder).Length);
        CapNhatPhanMem.DeleteMatchingFiles(folder);
        Assert.Equal(["TraGiaVatLieu.exe", "ghi-chu.txt"], Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task FailedDownloadLeavesTheTargetAsItWas()
    {
        using LoopbackServer server = UpdateServer();
        string folder = TempFolder(out string target);
        // This path is not served, so the 404 makes EnsureSuccessStatusCode throw before either
        // move, even with null progress.
        var release = new BanPhatHanh { ParsedVersion = new Version(9, 0), PackageUrl = new Uri(server.Address + "khong-co.exe") };

        await Assert.ThrowsAsync<HttpRequestException>(() => CapNhatPhanMem.InstallUpdateAsync(release, target, null, default));

        Assert.Equal("chương trình cũ", File.ReadAllText(target));
    }
}
