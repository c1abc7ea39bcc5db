// Stand-in for the licence server, and a small working replacement for the update server, for
// trying the program on this machine. Both listen on 127.0.0.1 only.
// - /license/...: the licence-server stand-in. It always refuses: no activation, no seat release,
//   no licence check ever succeeds, and it issues no activation code.
// - /update/NAME: the files of one folder, the update feed (feed.json) and the package it names.
// Start: dotnet run --project stubs/Server -- FOLDER [PORT]   (PORT defaults to 5080)
using System.Net;
using System.Text.Json;

string folder = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
int port = args.Length > 1 ? int.Parse(args[1]) : 5080;
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Listening on http://127.0.0.1:{port}/ (licence: /license/, update: /update/ from {folder})");
while (true)
{
    HttpListenerContext context = await listener.GetContextAsync();
    string path = context.Request.Url!.AbsolutePath;
    string file = Path.Combine(folder, Path.GetFileName(path));
    byte[] body = [];
    if (path.StartsWith("/license/"))
    {
        context.Response.ContentType = "application/json";
        body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            isSucceeded = false,
            kind = "refused",
            message = "Máy chủ bản quyền thay thế: mọi yêu cầu đều bị từ chối.",
        });
    }
    else if (path.StartsWith("/update/") && File.Exists(file))
        body = await File.ReadAllBytesAsync(file);
    else
        context.Response.StatusCode = 404;
    await context.Response.OutputStream.WriteAsync(body);
    context.Response.Close();
}
