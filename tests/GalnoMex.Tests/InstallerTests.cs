using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace GalnoMex.Tests;

/// <summary>
/// Drives the real Installer against a loopback server of the tests' own. InstallRoot is static,
/// so these tests stay in one class, which xunit runs one test at a time.
/// </summary>
public sealed class InstallerTests : IDisposable
{
    static InstallerTests()
    {
        // Local app data must exist before Installer is first touched, or InstallRoot is relative.
        // The space stands for a profile named with a first and last name.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("galnomex user-").FullName);
    }

    readonly HttpListener _server = new();
    readonly Dictionary<string, byte[]> _served = [];
    readonly string _root;

    public InstallerTests()
    {
        if (Directory.Exists(Installer.InstallRoot)) Directory.Delete(Installer.InstallRoot, recursive: true);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _server.Prefixes.Add(_root);
        _server.Start();
        _ = ServeAsync();
    }

    public void Dispose() => _server.Close();

    async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _server.GetContextAsync(); }
            catch (Exception) { return; }
            if (_served.TryGetValue(context.Request.Url!.AbsolutePath, out byte[]? body))
            {
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    /// <summary>Serves the manifest text and returns an Installer pointed at it.</summary>
    Installer Serving(string manifest)
    {
        _served["/manifest.json"] = Encoding.UTF8.GetBytes(manifest);
        return new Installer { ManifestUrl = _root + "manifest.json" };
    }

    /// <summary>Serves the bytes and returns their manifest entry, with their own hash unless one is given.</summary>
    string Entry(string name, byte[] bytes, string? sha256 = null)
    {
        _served["/" + name] = bytes;
        sha256 ??= Convert.ToHexStringLower(SHA256.HashData(bytes));
        return $$"""{"name": "{{name}}", "url": "{{_root}}{{name}}", "sha256": "{{sha256}}"}""";
    }

    static string Manifest(params string[] entries) =>
        $$"""{"version": "1.4.0", "files": [{{string.Join(", ", entries)}}]}""";

    [Fact]
    public async Task Install_puts_each_tool_in_its_own_folder_and_writes_the_uninstall_script()
    {
        byte[] hub = RandomNumberGenerator.GetBytes(300_000), companion = RandomNumberGenerator.GetBytes(200_000);
        Installer installer = Serving("\uFEFF" + Manifest(
            Entry(Component.Hub.Exe, hub), Entry(Component.Companion.Exe, companion)));
        string flat = Path.Combine(Installer.InstallRoot, Component.Hub.Exe);
        Directory.CreateDirectory(Installer.InstallRoot);
        File.WriteAllText(flat, "flat layout");
        var fractions = new List<double>();
        installer.Progress += (_, fraction) => fractions.Add(fraction);

        await installer.InstallAsync(Component.All);

        Assert.Equal(hub, File.ReadAllBytes(Component.Hub.ExePath));
        Assert.Equal(companion, File.ReadAllBytes(Component.Companion.ExePath));
        Assert.Equal(fractions.Order(), fractions);
        Assert.Equal(1.0, fractions[^1]);
        Assert.False(File.Exists(flat));
        string script = File.ReadAllText(Path.Combine(Installer.InstallRoot, "uninstall.cmd"));
        Assert.Contains("taskkill /f /im " + Component.Hub.Exe, script);
        Assert.Contains("taskkill /f /im " + Component.Companion.Exe, script);
        // The detached cleanup's cmd /c strips one outer pair of quotes, so the path keeps one pair.
        Assert.Contains("rmdir /s /q \"" + Installer.InstallRoot + "\"\"\r\n", script);
    }

    [Fact]
    public async Task Install_fails_before_making_any_tool_folder()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => Serving(Manifest()).InstallAsync([]));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Serving("null").InstallAsync(Component.All));
        // The Hub is listed, the Companion is not: the whole install stops before the Hub lands.
        Installer unlisted = Serving(Manifest(Entry(Component.Hub.Exe, [1, 2, 3])));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => unlisted.InstallAsync(Component.All));
        Assert.Contains(Component.Companion.Exe, error.Message);

        Assert.False(Directory.Exists(Component.Hub.Folder));
        Assert.False(Directory.Exists(Component.Companion.Folder));
    }

    [Fact]
    public async Task Install_with_a_wrong_hash_keeps_the_exe_that_was_there()
    {
        Directory.CreateDirectory(Component.Hub.Folder);
        File.WriteAllText(Component.Hub.ExePath, "previous release");
        Installer installer = Serving(Manifest(Entry(Component.Hub.Exe, [1, 2, 3], sha256: new string('0', 64))));

        await Assert.ThrowsAsync<InvalidOperationException>(() => installer.InstallAsync([Component.Hub]));

        Assert.False(File.Exists(Component.Hub.ExePath + ".part"));
        Assert.Equal("previous release", File.ReadAllText(Component.Hub.ExePath));
    }

    [Fact]
    public void Uninstall_stops_a_running_tool_and_removes_everything()
    {
        Directory.CreateDirectory(Component.Hub.Folder);
        File.Copy("/bin/sleep", Component.Hub.ExePath);
        using Process running = Process.Start(Component.Hub.ExePath, "60");

        Installer.Uninstall();

        Assert.True(running.HasExited);
        Assert.False(Directory.Exists(Installer.InstallRoot));
        Assert.False(Installer.AnythingInstalled);
    }

    [Fact]
    public async Task Launch_starts_an_installed_tool_in_its_own_folder()
    {
        string record = Path.Combine(Installer.InstallRoot, "launched-in");
        Directory.CreateDirectory(Component.Hub.Folder);
        File.WriteAllText(Component.Hub.ExePath, $"#!/bin/sh\npwd > '{record}'\n");
        File.SetUnixFileMode(Component.Hub.ExePath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        Installer.Launch(Component.Hub);
        // The Companion isn't installed, so this starts nothing and doesn't throw.
        Installer.Launch(Component.Companion);

        for (int wait = 0; wait < 100 && !(File.Exists(record) && File.ReadAllText(record).Length > 0); wait++)
            await Task.Delay(50);
        Assert.Equal(Component.Hub.Folder, File.ReadAllText(record).Trim());
        Assert.False(Directory.Exists(Component.Companion.Folder));
    }
}
