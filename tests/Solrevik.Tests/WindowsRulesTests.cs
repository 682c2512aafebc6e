// The shared rules the Windows program's update and hand-off jobs rest on.
using System.Net;
using System.Security.Cryptography;
using Solrevik.Core;
using Xunit;

namespace Solrevik.Tests;

/// <summary>
/// Unit tests for Update and Bridge that need no running stack: manifest checks in Update.Newer,
/// checksum checking in Update.DownloadAsync against a local HttpListener, and the decisions of
/// Bridge.HandOff and Bridge.ShouldInstall, each pinned with plain inputs.
/// </summary>
public class WindowsRulesTests
{
    /// <summary>
    /// A well-formed 64-digit hex SHA-256 that matches no body here, so the download test uses it
    /// as the wrong checksum.
    /// </summary>
    private const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>
    /// The $$ raw string takes {{...}} for interpolation, so the JSON's own braces stay literal.
    /// </summary>
    private static string Manifest(string version, string url = "https://app.solrevik.example/Solrevik-Setup.exe", string sha = Sha) =>
        $$"""{"version":"{{version}}","url":"{{url}}","sha256":"{{sha}}","notes":"javítások"}""";

    [Fact]
    public void NewerTakesOnlyAHigherZeroVersionFromOwnDomain()
    {
        var u = Update.Newer(Manifest("0.9.1"), new Version(0, 9, 0));
        Assert.Equal(new Version(0, 9, 1), u!.Version);
        Assert.Equal("javítások", u.Notes);
        // A four-part version string of the same 0.9.0 must give null too.
        Assert.Null(Update.Newer(Manifest("0.9.0.0"), new Version(0, 9, 0)));
    }

    /// <summary>
    /// Each row breaks one rule: another host, plain http on the own host, or a checksum that is
    /// not hex.
    /// </summary>
    [Theory]
    [InlineData("https://downloads.example.com/Solrevik-Setup.exe", Sha)]
    [InlineData("http://app.solrevik.example/Solrevik-Setup.exe", Sha)]
    [InlineData("https://app.solrevik.example/Solrevik-Setup.exe", "xyz")]
    public void NewerRefusesForeignUrlOrBadChecksum(string url, string sha) =>
        Assert.Null(Update.Newer(Manifest("0.9.5", url, sha), new Version(0, 9, 0)));

    [Fact]
    public void NewerRefusesMajorVersionAndBrokenManifest()
    {
        Assert.Null(Update.Newer(Manifest("1.0.0"), new Version(0, 9, 0)));
        // Truncated JSON gives null rather than an exception.
        Assert.Null(Update.Newer("{\"version\":", new Version(0, 9, 0)));
    }

    [Fact]
    public async Task DownloadKeepsOnlyAFileWithTheRightChecksum()
    {
        var body = RandomNumberGenerator.GetBytes(4096);
        using var listener = new HttpListener();
        // Random.Next excludes the upper bound, so the port lies in 20000 to 39999.
        var port = Random.Shared.Next(20000, 40000);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Serves the same random body for every request until the listener stops when disposed at
        // the end of the test.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var c = await listener.GetContextAsync();
                await c.Response.OutputStream.WriteAsync(body);
                c.Response.Close();
            }
        });
        var dir = Directory.CreateTempSubdirectory().FullName;
        // A stray file in the target folder; the assert below shows a good download leaves only
        // the new file there.
        File.WriteAllText(Path.Combine(dir, "old.exe"), "régi");
        using var http = new HttpClient();
        var url = new Uri($"http://127.0.0.1:{port}/setup.exe");

        var good = new UpdateInfo(new Version(0, 9, 1), url, Convert.ToHexStringLower(SHA256.HashData(body)), "");
        var file = await Update.DownloadAsync(http, good, dir);
        Assert.Equal(body, File.ReadAllBytes(file));
        Assert.Equal([file], Directory.GetFiles(dir));

        // The with expression copies the record, changing only Sha256.
        var bad = good with { Sha256 = Sha };
        await Assert.ThrowsAsync<InvalidDataException>(() => Update.DownloadAsync(http, bad, dir));
        // After the mismatch the folder is empty: the bad download is not kept and the earlier
        // good file is gone as well.
        Assert.Empty(Directory.GetFiles(dir));
    }

    [Fact]
    public void HandOffRelaysHiddenOnlyWithAnExistingSession()
    {
        var exists = new HashSet<string> { "app.exe", "session.json" };
        // The hidden flag is relayed only when the session file exists; a missing session file or
        // no arguments gives an empty list.
        Assert.Equal(["--hidden"], Bridge.HandOff(["--hidden"], "app.exe", exists.Contains, true, "session.json"));
        Assert.Equal([], Bridge.HandOff(["--hidden"], "app.exe", exists.Contains, true, "nincs.json"));
        Assert.Equal([], Bridge.HandOff([], "app.exe", exists.Contains, true, "session.json"));
    }

    [Fact]
    public void HandOffKeepsTheOldAppWhenClassicInactiveOrMissing()
    {
        // Null means the old app stays: with --classic, with the fourth argument false, or when
        // the exists check fails for the app path.
        Assert.Null(Bridge.HandOff(["--classic"], "app.exe", _ => true, true));
        Assert.Null(Bridge.HandOff([], "app.exe", _ => true, false));
        Assert.Null(Bridge.HandOff([], "app.exe", _ => false, true));
    }

    [Fact]
    public void InstallsTheNewAppOnlyOnceWhileActive()
    {
        // True only when the first two flags are false and the third is true.
        Assert.True(Bridge.ShouldInstall(false, false, true));
        Assert.False(Bridge.ShouldInstall(true, false, true));
        Assert.False(Bridge.ShouldInstall(false, true, true));
        Assert.False(Bridge.ShouldInstall(false, false, false));
    }
}
