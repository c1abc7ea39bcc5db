/*
 * Checks that TryParseLicense refuses bad codes with a null record, and where IsLicenseCurrent
 * draws its day boundary.
 */
using System.Security.Cryptography;
using System.Text;
using Licensing;
using Xunit;

public class LicenseStoreTests
{
    [Fact]
    public void CodeSignedWithAnotherKeyOrMalformedIsRefused()
    {
        using ECDsa ownKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A well-formed record signed with a fresh P-256 key instead of the server's fails
        // verification.
        byte[] data = Encoding.UTF8.GetBytes("{\"payload\":\"ABC-123\",\"validUntilDate\":\"2099-12-31\",\"version\":2}");
        string code = Convert.ToBase64String(data) + "." + Convert.ToBase64String(ownKey.SignData(data, HashAlgorithmName.SHA256));

        Assert.False(LicenseStore.TryParseLicense(code, out LicenseRecord record));
        Assert.Null(record);
        // Without a dot there is only one part, so the code is refused before any decoding.
        Assert.False(LicenseStore.TryParseLicense("not a code", out record));
        Assert.Null(record);
        // "@@" is not Base64, and the FormatException it raises is caught as a refusal.
        Assert.False(LicenseStore.TryParseLicense("@@." + Convert.ToBase64String(data), out record));
        Assert.Null(record);
    }

    [Fact]
    public void RecordPastItsDateIsNotCurrent()
    {
        // Yesterday is past, the last day itself still counts, and a record with no date is always
        // current.
        Assert.False(LicenseStore.IsLicenseCurrent(new LicenseRecord { ValidUntilDate = DateTime.Today.AddDays(-1) }));
        Assert.True(LicenseStore.IsLicenseCurrent(new LicenseRecord { ValidUntilDate = DateTime.Today }));
        Assert.True(LicenseStore.IsLicenseCurrent(new LicenseRecord()));
    }
}
