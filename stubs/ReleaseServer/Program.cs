/*
 * Stand-in for the release server (the manifest host), which can't be had here. It serves one
 * folder on 127.0.0.1 only:
 *   /manifest.json  the version, and for each file in the folder its name, its URL on this server
 *                   and the SHA-256 of its bytes (lower-case hex), worked out at each request;
 *   /NAME           the bytes of that file.
 * Any other path gets 404.
 * Usage: dotnet run --project stubs/ReleaseServer -- FOLDER PORT VERSION
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

if (args.Length != 3)
{
    Console.Error.WriteLine("usage: ReleaseServer FOLDER PORT VERSION");
    return 2;
}
string folder = Path.GetFullPath(args[0]);
string root = $"http://127.0.0.1:{int.Parse(args[1])}/";
string version = args[2];

using var listener = new HttpListener();
listener.Prefixes.Add(root);
listener.Start();
Console.WriteLine($"Serving {folder} at {root}manifest.json");

while (true)
{
    HttpListenerContext context = await listener.GetContextAsync();
    try
    {
        string name = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/'));
        string path = Path.Combine(folder, name);
        byte[]? body = name == "manifest.json" ? Manifest()
            : name.Length > 0 && Path.GetFileName(name) == name && File.Exists(path) ? File.ReadAllBytes(path)
            : null;
        Console.WriteLine($"{context.Request.HttpMethod} /{name} {(body is null ? 404 : 200)}");
        if (body is null)
            context.Response.StatusCode = 404;
        else
        {
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
        }
    }
    catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
    finally { context.Response.Close(); }
}

byte[] Manifest() => JsonSerializer.SerializeToUtf8Bytes(new
{
    version,
    files = Directory.GetFiles(folder).Order().Select(file => new
    {
        name = Path.GetFileName(file),
        url = root + Uri.EscapeDataString(Path.GetFileName(file)),
        sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)))
    })
}, new JsonSerializerOptions { WriteIndented = true });
