/*
 * Picks a free loopback port, serves each request with the test's handler one at a time and closes
 * each response afterwards.
 */
using System.Net;
using System.Net.Sockets;

/// <summary>Answers requests with a test's own handler on a free loopback port while the test runs.</summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener listener = new();

    public string Address { get; }

    public LoopbackServer(Func<HttpListenerContext, Task> handle)
    {
        // Port 0 lets the system choose a free port. The probe is stopped so HttpListener can take
        // that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(Address);
        listener.Start();
        // The loop ends when Dispose closes the listener and GetContextAsync throws.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                // Requests are handled in sequence. The server closes the response, so handlers
                // only write status and body.
                await handle(context);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => listener.Close();
}
