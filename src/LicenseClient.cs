using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace Licensing;

/// <summary>What the licence server answered.</summary>
public sealed class ActivationResult
{
    public bool IsSucceeded { get; init; }
    /// <summary>The signed activation code for this machine, when the request succeeded.</summary>
    public string ActivationCode { get; init; }
    /// <summary>The kind of refusal; the start-up check deletes the stored licence for some kinds.</summary>
    public string Kind { get; init; }
    public string Message { get; init; }
}

/// <summary>Talks to the licence server over HTTP, with JSON both ways.</summary>
public static class LicenseClient
{
    private static readonly HttpClient Http = new HttpClient();

    /// <summary>The licence server; the setting TRAGIA_LICENSE_SERVER points the program elsewhere.</summary>
    private static Uri ServerAddress => new Uri(Environment.GetEnvironmentVariable("TRAGIA_LICENSE_SERVER") ?? "https://license.example/");

    public static Task<ActivationResult> ActivateWithKey(string key, string machineName) =>
        Send("activate", new { key, machineName });

    /// <summary>
    /// Frees a seat of the licence whose key the user had remembered, and asks for an activation
    /// code for this machine in its place.
    /// </summary>
    public static Task<ActivationResult> ReleaseSeat(string machineName) =>
        Send("release", new { key = LicenseStore.ReadRegistryValue(), machineName });

    public static Task<ActivationResult> CheckLicense(string payload) =>
        Send("check", new { payload });

    private static async Task<ActivationResult> Send(string action, object request)
    {
        using HttpResponseMessage response = await Http.PostAsJsonAsync(new Uri(ServerAddress, action), request);
        return await response.Content.ReadFromJsonAsync<ActivationResult>();
    }
}
