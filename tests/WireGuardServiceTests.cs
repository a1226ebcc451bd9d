/*
 * Tests WireGuardService's install, activate, deactivate and hide jobs. The constructor points the
 * current directory and XDG_DATA_HOME at a new temporary folder. A relative
 * WireGuard/wireguard.exe there decides whether WireGuard counts as present, and the Log property
 * reads what FileLog wrote during that test. Download tests reach a local HTTPS server through a
 * process-wide proxy that ServedMsi starts lazily. Each test chooses what that server returns by
 * writing or deleting the served MSI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using VelvaRel.Services;
using VelvaRel.Stubs;
using Xunit;

// The tests switch the process's current directory and environment, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelvaRel.Tests;

/// <summary>
/// The jobs of WireGuardService. Each test runs in a fresh folder as the current directory, with
/// or without WireGuard/wireguard.exe in it, and with a fresh log (LocalApplicationData follows
/// XDG_DATA_HOME on Linux).
/// </summary>
public class WireGuardServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public WireGuardServiceTests()
    {
        // Set before any service call, so both the log path and the relative WireGuard folder
        // resolve inside _dir.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);
        Environment.CurrentDirectory = _dir;
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Throws if nothing has been logged yet, since the file only appears on FileLog's first
    /// append.
    /// </summary>
    private string Log => File.ReadAllText(Path.Combine(_dir, "Belnetor", "launcher.log"));

    private static void InstallWireGuard()
    {
        Directory.CreateDirectory("WireGuard");
        // An empty file is enough: InstallWithWireGuardPresentDownloadsNothing shows that its
        // presence alone skips the download.
        File.WriteAllText(Path.Combine("WireGuard", "wireguard.exe"), "");
    }

    [Fact]
    public async Task InstallWithWireGuardPresentDownloadsNothing()
    {
        InstallWireGuard();
        var reports = new Reports();
        Assert.True(await WireGuardService.EnsureInstalledAsync(reports));
        Assert.Empty(reports);
        Assert.DoesNotContain("downloading", Log);
    }

    [Fact]
    public async Task ActivateWithoutWireGuardWritesNoConfig()
    {
        // File.Delete throws when the directory is missing, so the directory is created first.
        Directory.CreateDirectory(WireGuardService.ConfigDir);
        // Clearing any earlier config lets the final assert prove that this call wrote none.
        File.Delete(WireGuardService.ConfigPath);
        Assert.False(await WireGuardService.ActivateTunnelAsync("[Interface]"));
        Assert.False(File.Exists(WireGuardService.ConfigPath));
    }

    [Fact]
    public async Task ActivateWritesTheConfigText()
    {
        InstallWireGuard();
        // The random GUID makes the text unique, so matching content can only come from this call.
        var text = "[Interface]\nPrivateKey = " + Guid.NewGuid();
        await WireGuardService.ActivateTunnelAsync(text);
        Assert.Equal(text, File.ReadAllText(WireGuardService.ConfigPath));
        // Mode 700: only the owner can read, write and enter the config directory.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, new DirectoryInfo(WireGuardService.ConfigDir).UnixFileMode);
    }

    [Fact]
    public async Task DeactivateWithoutWireGuardSucceeds() => Assert.True(await WireGuardService.DeactivateTunnelAsync());

    [Fact]
    public void HideManagerGuiLeavesWindowlessServicesRunning()
    {
        // Runs sleep under the name wireguard, giving a windowless process with that name.
        File.Copy("/bin/sleep", "wireguard");
        using var service = Process.Start(Path.Combine(_dir, "wireguard"), "60");
        WireGuardService.HideManagerGui();
        // A false result means the process was still alive after 500 ms.
        Assert.False(service.WaitForExit(500));
        service.Kill();
    }

    [Fact]
    public async Task InstallRejectsAnMsiWithAnotherHash()
    {
        var bytes = RandomNumberGenerator.GetBytes(4096);
        // Also starts the server on first use. The 4096 random bytes will not match the expected
        // hash.
        File.WriteAllBytes(ServedMsi.Value, bytes);
        var reports = new Reports();
        Assert.False(await WireGuardService.EnsureInstalledAsync(reports));
        Assert.Equal("Завантажую WireGuard…", Assert.Single(reports));
        // Equal bytes show the transfer itself was intact, so the failure comes from the hash
        // check.
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "belnetor-wireguard.msi")));
        Assert.Contains($"WARN WG: MSI sha mismatch (got {Convert.ToHexStringLower(SHA256.HashData(bytes))},", Log);
    }

    [Fact]
    public async Task InstallFailsWhenTheCdnHasNoMsi()
    {
        // With the file gone, CdnServer answers 404 Not Found.
        File.Delete(ServedMsi.Value);
        Assert.False(await WireGuardService.EnsureInstalledAsync());
        Assert.Matches("WARN WG: MSI download failed: .*404", Log);
    }

    /// <summary>
    /// Starts the CDN stand-in once for the run, as the proxy of every HttpClient, and returns where
    /// it serves MsiUrl from. .NET reads SSL_CERT_FILE natively at the first TLS handshake, so the
    /// stand-in's certificate is trusted through libc's setenv.
    /// </summary>
    private static readonly Lazy<string> ServedMsi = new(() =>
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // Port 0 makes the OS pick a free port, which is released so CdnServer can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var pem = Path.Combine(folder, "cdn.pem");
        setenv("SSL_CERT_FILE", pem, 1);
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + port);
        // Not awaited. Main runs synchronously until its first accept, so on return the listener
        // is bound and the PEM is written.
        _ = CdnServer.Main(new[] { folder, port.ToString(), pem });
        // Mirrors how CdnServer joins a request path to its folder, e.g. /a/b.msi becomes
        // folder/a/b.msi.
        var msi = Path.Combine(folder, new Uri(WireGuardService.MsiUrl).AbsolutePath.TrimStart('/'));
        Directory.CreateDirectory(Path.GetDirectoryName(msi)!);
        return msi;
    });

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// Stores reports synchronously, so asserts see them as soon as the call returns.
    /// </summary>
    private sealed class Reports : List<string>, IProgress<string>
    {
        public void Report(string value) => Add(value);
    }
}
