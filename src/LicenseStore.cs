using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace Licensing;

/// <summary>What an activation code that the licence server signed says of the licence.</summary>
public sealed class LicenseRecord
{
    /// <summary>The licence's identity, sent back to the server by the start-up check.</summary>
    public string Payload { get; init; }
    /// <summary>Null for a licence that does not expire.</summary>
    public DateTime? ValidUntilDate { get; init; }
    public int Version { get; init; }
}

/// <summary>
/// Keeps the activation code in the user's local application data and the typed key in the
/// registry, and checks an activation code against the licence server's public key.
/// </summary>
public static class LicenseStore
{
    /// <summary>The licence server's public key (ECDSA P-256); only the server holds the private half.</summary>
    private const string ServerPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEyXLHpRBPESrCrESUXtIJtwYNz0wWzcpbvYNSvMA5Tbo9K3utlRSMG3eRXySKv8N7WF0CTHeBgSZDzri7lazsdg==";
    private const string RegistryPath = @"Software\TraGiaVatLieu";
    private const string RegistryName = "LicenseKey";
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    private static string LicensePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TraGiaVatLieu", "license.key");

    public static string LoadLicenseKey() => File.Exists(LicensePath) ? File.ReadAllText(LicensePath).Trim() : null;

    public static void SaveLicenseKey(string code)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LicensePath));
        File.WriteAllText(LicensePath, code);
    }

    public static void DeleteLicense() => File.Delete(LicensePath);

    /// <summary>
    /// An activation code is the licence record as JSON and the server's signature of it, each in
    /// Base64, joined by a dot. Anything else, or a signature that does not verify, gives false and
    /// a null record.
    /// </summary>
    public static bool TryParseLicense(string code, out LicenseRecord record)
    {
        record = null;
        string[] parts = (code ?? "").Split('.');
        if (parts.Length != 2)
            return false;
        try
        {
            byte[] data = Convert.FromBase64String(parts[0]);
            using ECDsa key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ServerPublicKey), out _);
            if (!key.VerifyData(data, Convert.FromBase64String(parts[1]), HashAlgorithmName.SHA256))
                return false;
            record = JsonSerializer.Deserialize<LicenseRecord>(data, JsonOptions);
            return record != null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return false;
        }
    }

    /// <summary>A licence is current up to and including its last day; one without a date always is.</summary>
    public static bool IsLicenseCurrent(LicenseRecord record) =>
        !record.ValidUntilDate.HasValue || record.ValidUntilDate.Value.Date >= DateTime.Today;

    /// <summary>Remembers the typed key for the current user; null forgets it.</summary>
    public static void SaveRegistryValue(string key)
    {
        using RegistryKey folder = Registry.CurrentUser.CreateSubKey(RegistryPath);
        if (key == null)
            folder.DeleteValue(RegistryName, false);
        else
            folder.SetValue(RegistryName, key);
    }

    public static string ReadRegistryValue()
    {
        using RegistryKey folder = Registry.CurrentUser.OpenSubKey(RegistryPath);
        return folder?.GetValue(RegistryName) as string;
    }
}
