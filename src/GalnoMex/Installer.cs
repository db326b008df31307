/*
 * Downloads the chosen tools, as listed in a release manifest, into one folder per tool under the
 * user's local app data, then adds Start menu shortcuts and a per-user uninstall entry.
 * InstallAsync fetches and parses the manifest and resolves every file before anything else. It
 * then stops running copies and downloads each file to a .part file, which is hash-checked before
 * it replaces the exe. Last, it removes the older flat layout and registers the uninstall entry.
 * Progress goes out through one event as a status line and a 0..1 fraction. Uninstall reverses all
 * of it for both tools, and the uninstall entry runs a generated batch script that repeats the
 * same cleanup.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Lanlevan.Core.Updates;
using Microsoft.Win32;

namespace GalnoMex;

/// <summary>One exe that lands in its own folder under <see cref="Installer.InstallRoot"/>.</summary>
public sealed record Component(string Key, string Exe, string Title, string RunValue)
{
    /// <summary>
    /// Key names the tool's folder, Exe the file in it, Title the shortcut name and description,
    /// and RunValue the per-user Run value that uninstalling removes.
    /// </summary>
    public static readonly Component Hub = new("Hub", "Lanlevan.Hub.exe", "Lanlevan Hub", "Lanlevan Hub");
    public static readonly Component Companion = new("Companion", "Lanlevan.Companion.exe", "Lanlevan Companion", "Lanlevan Companion");

    public static readonly Component[] All = [Hub, Companion];

    /// <summary>
    /// Each tool lives in InstallRoot\Key, e.g. ...\Lanlevan\Hub\Lanlevan.Hub.exe; IsInstalled only
    /// checks that this exe exists.
    /// </summary>
    public string Folder => Path.Combine(Installer.InstallRoot, Key);
    public string ExePath => Path.Combine(Folder, Exe);
    public bool IsInstalled => File.Exists(ExePath);
}

/// <summary>
/// Installs the two tools. The manifest drives everything: it lists the newest release and
/// the URL plus SHA-256 of each exe, so the setup never hard-codes a version and always fetches
/// the current file.
///
/// Each component goes into its own folder. The uninstaller removes the whole
/// <see cref="InstallRoot"/> tree.
/// </summary>
public sealed class Installer
{
    public const string DefaultManifestUrl = "https://lanlevan.example/manifest.json";

    private const string RegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Lanlevan";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string StyleExtensionKey = @"Software\Classes\.lanlevan";
    private const string StyleProgIdKey = @"Software\Classes\Lanlevan.Style";

    // Shortcuts from builds before the tools had their own names.
    private const string OldInstallerShortcut = "Lanlevan";

    public static string InstallRoot { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanlevan");

    private static string StartMenuFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs");

    private static string DesktopFolder => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    public string ManifestUrl { get; set; } = DefaultManifestUrl;

    /// <summary>(status line, 0..1)</summary>
    public event Action<string, double>? Progress;

    private static readonly HttpClient Http = DownloadClient.Create();

    private void Report(string message, double fraction) =>
        Progress?.Invoke(message, Math.Clamp(fraction, 0, 1));

    public async Task InstallAsync(IReadOnlyList<Component> components, CancellationToken ct = default)
    {
        if (components.Count == 0)
            throw new InvalidOperationException(Text.Get("Nothing selected to install.", "Ничего не выбрано для установки."));

        Report(Text.Get("Asking lanlevan.example what to install…", "Узнаём у lanlevan.example, что устанавливать…"), 0.02);
        // A leading byte-order mark is trimmed so the parser sees JSON from the first character; a
        // manifest that deserializes to null is rejected.
        string json = await Http.GetStringAsync(ManifestUrl, ct);
        UpdateManifest manifest = JsonSerializer.Deserialize(
            json.TrimStart('\uFEFF'), UpdateManifestJson.Default.UpdateManifest)
            ?? throw new InvalidOperationException(Text.Get("The manifest could not be read.", "Не удалось прочитать манифест."));

        // Resolve everything before touching the disk: a missing file in the manifest should fail
        // here, not leave the machine half-updated.
        List<(Component Component, ManifestFile File)> work = components.Select(c =>
            (Component: c,
             File: manifest.FileNamed(c.Exe) ?? throw new InvalidOperationException(
                 $"The manifest does not list {c.Exe}."))).ToList();

        Report(Text.Get("Closing running copies…", "Закрываем запущенные копии…"), 0.04);
        StopRunning(components);

        // The downloads share 0.05 to 0.93 of the bar: with two tools the slice is 0.44, so the
        // first runs 0.05–0.49 and the second 0.49–0.93, just before shortcuts report 0.95.
        double slice = 0.88 / work.Count;
        for (int i = 0; i < work.Count; i++)
        {
            var (component, file) = work[i];
            Directory.CreateDirectory(component.Folder);
            await DownloadAsync(file, component.ExePath, 0.05 + i * slice, slice, ct);
        }

        Report(Text.Get("Creating shortcuts…", "Создаём ярлыки…"), 0.95);
        // The flat-layout files are removed only after every download succeeded, so a failed
        // install leaves the earlier layout in place.
        RemoveOldFlatInstall();
        foreach (Component c in components)
            CreateShortcut(Path.Combine(StartMenuFolder, c.Title + ".lnk"), c);

        Report(Text.Get("Registering…", "Регистрируем…"), 0.98);
        // Registration records the manifest's version; its own failures are swallowed, so it never
        // fails an otherwise complete install.
        RegisterUninstaller(manifest.Version);

        Report(Text.Get("Done.", "Готово."), 1.0);
    }

    public static bool AnythingInstalled => Component.All.Any(c => c.IsInstalled);

    /// <summary>
    /// Removes everything the installer put on the machine, including the tools from any version,
    /// so the uninstaller still works after a partial install or an interrupted update.
    /// </summary>
    public static void Uninstall()
    {
        // Stopping every tool first frees the files so the deletions below can succeed.
        StopRunning(Component.All);

        foreach (Component c in Component.All)
        {
            TryDelete(Path.Combine(StartMenuFolder, c.Title + ".lnk"));
            TryDelete(Path.Combine(DesktopFolder, c.Title + ".lnk"));
            // A Run value is deleted only when its command points inside InstallRoot, so a
            // same-named entry that launches a copy elsewhere is kept; a missing key or value is
            // ignored.
            try
            {
                using RegistryKey? run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
                if (run?.GetValue(c.RunValue) is string command &&
                    command.Contains(InstallRoot, StringComparison.OrdinalIgnoreCase))
                    run.DeleteValue(c.RunValue, throwOnMissingValue: false);
            }
            catch (Exception) { }
        }

        // Removes the uninstall entry and the per-user file-type keys; each is tried alone so one
        // failure doesn't stop the rest.
        foreach (string key in new[] { RegistryKey, StyleExtensionKey, StyleProgIdKey })
        {
            try { Registry.CurrentUser.DeleteSubKeyTree(key, throwOnMissingSubKey: false); }
            catch (Exception) { }
        }

        RemoveOldFlatInstall();

        // Retry briefly; the folder can still be in use right after the processes were stopped.
        for (int attempt = 0; Directory.Exists(InstallRoot); attempt++)
        {
            try
            {
                // Up to eleven attempts, 300 ms apart: failures while attempt is below 10 are
                // caught and retried, and the eleventh escapes to the caller; the loop ends as
                // soon as the folder is gone.
                Directory.Delete(InstallRoot, recursive: true);
            }
            catch (Exception) when (attempt < 10)
            {
                Thread.Sleep(300);
            }
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception) { }
    }

    /// <summary>
    /// Puts a shortcut for each component on the desktop.
    /// </summary>
    public static void CreateDesktopShortcuts(IEnumerable<Component> components)
    {
        foreach (Component c in components)
            CreateShortcut(Path.Combine(DesktopFolder, c.Title + ".lnk"), c);
    }

    public static void Launch(Component component)
    {
        // Does nothing when the tool isn't installed; the exe starts in its own folder so relative
        // paths resolve there.
        if (!File.Exists(component.ExePath)) return;
        Process.Start(new ProcessStartInfo(component.ExePath)
        {
            UseShellExecute = true,
            WorkingDirectory = component.Folder
        });
    }

    private static void StopRunning(IEnumerable<Component> components)
    {
        // The set covers the selected tools' current paths, plus the flat-layout paths of every
        // tool and the splash exe, compared case-insensitively as Windows paths are.
        var paths = new HashSet<string>(
            components.Select(c => c.ExePath)
                .Concat(Component.All.Select(c => Path.Combine(InstallRoot, c.Exe)))
                .Append(Path.Combine(InstallRoot, "Lanlevan.Splash.exe")),
            StringComparer.OrdinalIgnoreCase);

        foreach (Process process in Process.GetProcesses())
        {
            try
            {
                // A process whose main module can't be read throws here and is skipped by the
                // catch; a match is killed and given up to three seconds to exit so its files
                // unlock.
                if (process.MainModule?.FileName is string path && paths.Contains(path))
                {
                    process.Kill();
                    process.WaitForExit(3000);
                }
            }
            catch (Exception) { }
            finally { process.Dispose(); }
        }
    }

    private async Task DownloadAsync(ManifestFile file, string target, double start, double slice,
        CancellationToken ct)
    {
        string downloading = Text.Get("Downloading", "Загрузка");
        Report(downloading + " " + file.Name + "…", start);
        using HttpResponseMessage response = await Http.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        // Without a Content-Length, total is 0 and no per-chunk progress is reported; with one, 40
        // MB of 80 MB gives 50% and a fraction halfway through the slice.
        long total = response.Content.Headers.ContentLength ?? 0;
        // Writing to a .part file keeps the existing exe intact until the new one is complete and
        // verified.
        string temporary = target + ".part";
        await using (Stream source = await response.Content.ReadAsStreamAsync(ct))
        await using (FileStream destination = File.Create(temporary))
        {
            var buffer = new byte[81920];
            long copied = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, read), ct);
                copied += read;
                if (total > 0)
                    Report($"{downloading} {file.Name}… {copied * 100 / total}%", start + slice * copied / total);
            }
        }

        if (!string.IsNullOrWhiteSpace(file.Sha256))
        {
            Report(Text.Get("Checking " + file.Name + "…", "Проверка " + file.Name + "…"), start + slice);
            string actual = await HashAsync(temporary, ct);
            // The computed lower-case hex is compared with the manifest hash ignoring case; on a
            // mismatch the .part file is deleted and the old exe stays.
            if (!actual.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(temporary);
                throw new InvalidOperationException(
                    $"{file.Name} did not download correctly. Expected {file.Sha256}, got {actual}.");
            }
        }

        // The move replaces the previous exe in one step, which needs that exe unlocked, hence
        // StopRunning earlier.
        File.Move(temporary, target, overwrite: true);
    }

    private static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        await using FileStream stream = File.OpenRead(path);
        byte[] hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>The flat layout before components had folders.</summary>
    private static void RemoveOldFlatInstall()
    {
        // These are the exe names directly under InstallRoot from the flat layout; the per-tool
        // folders are left alone.
        foreach (string name in new[] { "Lanlevan.Hub.exe", "Lanlevan.Companion.exe", "Lanlevan.Splash.exe" })
        {
            try
            {
                string path = Path.Combine(InstallRoot, name);
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception) { }
        }
        try
        {
            string shortcut = Path.Combine(StartMenuFolder, OldInstallerShortcut + ".lnk");
            if (File.Exists(shortcut)) File.Delete(shortcut);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Uses the Windows Script Host shell object through late binding; if it isn't registered or
    /// anything fails, no shortcut is made and the install carries on.
    /// </summary>
    private static void CreateShortcut(string path, Component component)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return;

            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic shortcut = shell.CreateShortcut(path);
            shortcut.TargetPath = component.ExePath;
            shortcut.WorkingDirectory = component.Folder;
            shortcut.Description = component.Title;
            shortcut.Save();
        }
        catch (Exception) { /* A missing shortcut is cosmetic. */ }
    }

    private static void RegisterUninstaller(string version)
    {
        try
        {
            // The script lives inside InstallRoot, so removing that folder is left to a detached
            // command at the script's end.
            string cleanup = Path.Combine(InstallRoot, "uninstall.cmd");
            var lines = new List<string> { "@echo off" };
            foreach (Component c in Component.All)
            {
                // taskkill matches by image name, so any process running under that exe name is
                // ended, wherever it started from.
                lines.Add("taskkill /f /im " + c.Exe + " >nul 2>&1");
                lines.Add("del \"" + Path.Combine(StartMenuFolder, c.Title + ".lnk") + "\" >nul 2>&1");
                lines.Add("del \"" + Path.Combine(DesktopFolder, c.Title + ".lnk") + "\" >nul 2>&1");
                lines.Add($"reg delete \"HKCU\\{RunKey}\" /v \"{c.RunValue}\" /f >nul 2>&1");
            }
            // The last line starts a background cmd that waits about two seconds with three
            // loopback pings and then removes InstallRoot, by which point the script has finished
            // running.
            lines.AddRange(
            [
                $"reg delete \"HKCU\\{RegistryKey}\" /f >nul 2>&1",
                $"reg delete \"HKCU\\{StyleExtensionKey}\" /f >nul 2>&1",
                $"reg delete \"HKCU\\{StyleProgIdKey}\" /f >nul 2>&1",
                "start \"\" /b cmd /c \"ping -n 3 127.0.0.1 >nul & rmdir /s /q \"" + InstallRoot + "\"\""
            ]);
            string script = string.Join("\r\n", lines) + "\r\n";
            // The script is written in the OEM code page, the console's default for batch files,
            // so paths with non-ASCII letters, such as a Cyrillic user name, stay intact.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Encoding encoding = Encoding.GetEncoding(
                System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            File.WriteAllText(cleanup, script, encoding);

            // Whatever is present anchors the launcher icon; the Hub normally.
            Component anchor = Component.All.FirstOrDefault(c => c.IsInstalled) ?? Component.Hub;
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKey)!;
            key.SetValue("DisplayName", OldInstallerShortcut);
            key.SetValue("DisplayVersion", version);
            key.SetValue("Publisher", "Northwind Studio");
            key.SetValue("InstallLocation", InstallRoot);
            key.SetValue("DisplayIcon", anchor.ExePath);
            // Windows runs this command when the user uninstalls; cmd /c executes the script and
            // then exits.
            key.SetValue("UninstallString", "cmd /c \"" + cleanup + "\"");
            // NoModify and NoRepair set to 1 hide the Modify and Repair actions, leaving only
            // Uninstall.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        catch (Exception) { /* The app runs without an uninstall entry. */ }
    }
}
