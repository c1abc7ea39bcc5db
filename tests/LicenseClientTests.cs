/*
 * Checks that ActivateWithKey posts the key and machineName as JSON and returns the server's
 * refusal fields unchanged.
 */
using System.Text;
using System.Text.Json;
using Licensing;
using Xunit;

public class LicenseClientTests
{
    [Fact]
    public async Task RefusedActivationComesBackWithTheServersKindAndMessage()
    {
        JsonElement request = default;
        using var server = new LoopbackServer(async context =>
        {
            // Clone makes the element independent of its JsonDocument, so the test can read it
            // after the handler returns.
            request = (await JsonDocument.ParseAsync(context.Request.InputStream)).RootElement.Clone();
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(
                "{\"isSucceeded\":false,\"kind\":\"limit\",\"message\":\"Khóa đã dùng hết lượt máy.\"}"));
        });
        // The variable is process-wide and read on every request. Setting it first sends the
        // "activate" post to this loopback server.
        Environment.SetEnvironmentVariable("TRAGIA_LICENSE_SERVER", server.Address);

        ActivationResult result = await LicenseClient.ActivateWithKey("KEY-1234", "MAY-01");

        Assert.False(result.IsSucceeded);
        Assert.Equal("limit", result.Kind);
        Assert.Equal("Khóa đã dùng hết lượt máy.", result.Message);
        Assert.Equal("KEY-1234", request.GetProperty("key").GetString());
        Assert.Equal("MAY-01", request.GetProperty("machineName").GetString());
    }
}
