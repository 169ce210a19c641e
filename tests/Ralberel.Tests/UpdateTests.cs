/*
 * Runs the update pipeline against a loopback HTTP server instead of a real feed. FileServer
 * publishes a release feed, a hash manifest, the package and optionally an RSA signature, and
 * PortableLocator gives Velopack a fake portable install that records the updater launch. The
 * tests drive UpdateCoordinator through check, download and apply, confirm that it runs one
 * operation at a time, validate and load update settings, and check that VerifiedSource accepts a
 * signed release and rejects altered bytes.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ralberel.Update;
using Velopack;
using Velopack.Locators;
using Velopack.Logging;

namespace Ralberel.Tests;

public class UpdateTests
{
    const string PackageName = "Ralberel-2.0.0-full.nupkg";
    static readonly byte[] Package = Encoding.UTF8.GetBytes("the 2.0.0 package");
    /// <summary>
    /// Upper-case hex SHA-256, the form written into the feed and the manifest.
    /// </summary>
    static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    /// <summary>Serves named files on 127.0.0.1 at a free port; a set Gate holds every answer.</summary>
    sealed class FileServer : IDisposable
    {
        readonly HttpListener listener = new();
        public Dictionary<string, byte[]> Files { get; } = [];
        public TaskCompletionSource? Gate { get; set; }
        public string Url { get; }

        public FileServer()
        {
            // Binding to port 0 lets the OS pick a free port; the probe is released so that
            // HttpListener can claim the same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    // GetContextAsync fails once Dispose closes the listener, which ends the loop.
                    try { context = await listener.GetContextAsync(); } catch { return; }
                    if (Gate is { } gate) await gate.Task;
                    // The URL path without its leading slash is the Files key, and unknown names
                    // get 404.
                    if (Files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out var body))
                    {
                        context.Response.ContentLength64 = body.Length;
                        await context.Response.OutputStream.WriteAsync(body);
                    }
                    else context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            });
        }

        /// <summary>Publishes a feed with one full package, listed in the manifest and signed when a key is given.</summary>
        public void Publish(RSA? key = null, bool listPackage = true)
        {
            // The feed lists one full 2.0.0 package with its SHA-1, SHA-256 and size.
            var feed = JsonSerializer.SerializeToUtf8Bytes(new
            {
                Assets = new[] { new { PackageId = "Ralberel", Version = "2.0.0", Type = "Full", FileName = PackageName, SHA1 = Convert.ToHexString(SHA1.HashData(Package)), SHA256 = Hash(Package), Size = (long)Package.Length } },
            });
            // The manifest maps file names to the SHA-256 of the feed and, unless listPackage is
            // false, of the package.
            var hashes = new Dictionary<string, string> { ["releases.win.json"] = Hash(feed) };
            if (listPackage) hashes[PackageName] = Hash(Package);
            var manifest = JsonSerializer.SerializeToUtf8Bytes(hashes);
            Files["ralberel-manifest.json"] = manifest;
            Files["releases.win.json"] = feed;
            Files[PackageName] = Package;
            // The signature covers the exact manifest bytes with RSA-PSS over SHA-256, so any
            // later byte change breaks it.
            if (key is not null) Files["ralberel-manifest.sig"] = key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }

        public void Dispose() => listener.Close();
    }

    /// <summary>A portable install in a temp folder that records the updater start instead of running it.</summary>
    sealed class PortableLocator(string root) : TestVelopackLocator("Ralberel", "1.0.0", Path.Combine(root, "packages"), Path.Combine(root, "current"),
        root, Path.Combine(root, "Update.exe"), "win", null, null, Path.Combine(root, "current", "Ralberel.exe")), IProcessImpl
    {
        public List<string> Started { get; } = [];
        public override bool IsPortable => true;
        /// <summary>
        /// Only the executable path is recorded; the arguments, folder and window flag are ignored.
        /// </summary>
        void IProcessImpl.StartProcess(string exePath, IEnumerable<string> args, string workDir, bool showWindow) => Started.Add(exePath);
    }

    [Fact]
    public async Task CheckDownloadAndApplyAgainstALoopbackSource()
    {
        using var temp = new TempFolder();
        foreach (var folder in new[] { "current", "packages", "data" }) Directory.CreateDirectory(temp[folder]);
        // An empty Update.exe suffices, because the locator records its path instead of starting
        // it.
        File.WriteAllText(temp["Update.exe"], "");
        var locator = new PortableLocator(temp.Path);
        // SetLocator hands Velopack the fake install for the rest of the test.
        VelopackApp.Build().SetArgs([]).SetLocator(locator).Run();
        using var server = new FileServer();
        server.Publish();
        // An empty key with the local test flag is accepted for a loopback http source, per the
        // settings rules below.
        using var coordinator = new UpdateCoordinator(new(server.Url, "", true, TimeSpan.FromSeconds(30)), temp["data"]);

        Assert.Equal(new UpdateStatus(UpdatePhase.Available, Version: "2.0.0"), await coordinator.CheckAsync());
        Assert.Equal(new UpdateStatus(UpdatePhase.Ready, 100, "2.0.0"), await coordinator.DownloadAsync());
        // The downloaded package lands unchanged in the locator's packages folder.
        Assert.Equal(Package, File.ReadAllBytes(Path.Combine(temp["packages"], PackageName)));

        var exits = 0;
        // When the save callback returns false, apply is cancelled and the exit callback is not
        // called.
        Assert.False(await coordinator.ApplyAsync(_ => Task.FromResult(false), () => exits++));
        Assert.Equal(0, exits);
        var saved = false;
        // A true save result lets apply start Update.exe, call exit once and stay in Applying,
        // after which new checks are refused.
        Assert.True(await coordinator.ApplyAsync(_ => Task.FromResult(saved = true), () => exits++));
        Assert.True(saved);
        Assert.Equal(1, exits);
        Assert.Equal([temp["Update.exe"]], locator.Started);
        Assert.Equal(UpdatePhase.Applying, coordinator.Status.Phase);
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.CheckAsync());
    }

    [Fact]
    public async Task CoordinatorRunsOneOperationAtATimeAndInOrder()
    {
        using var temp = new TempFolder();
        // The incomplete gate holds the check request so the test can observe the running state.
        using var server = new FileServer { Gate = new() };
        using var coordinator = new UpdateCoordinator(new(server.Url, "", true, TimeSpan.FromSeconds(30)), temp.Path);
        var statuses = new List<UpdatePhase>();
        coordinator.StatusChanged += s => statuses.Add(s.Phase);

        var pending = coordinator.CheckAsync();
        // The status is Checking as soon as CheckAsync hands back its task, so the download
        // attempt is refused.
        Assert.Equal(UpdatePhase.Checking, coordinator.Status.Phase);
        Assert.Equal("An update operation is already running.", (await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.DownloadAsync())).Message);
        server.Gate.SetResult();
        // The server has no files, so the released request gets 404 and the check fails, ending in
        // Error.
        await Assert.ThrowsAsync<HttpRequestException>(() => pending);
        Assert.Equal([UpdatePhase.Checking, UpdatePhase.Error], statuses);

        // A failed check leaves nothing to download or apply.
        Assert.Equal("Check for an update first.", (await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.DownloadAsync())).Message);
        Assert.Equal("No verified update is ready.", (await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.ApplyAsync(_ => Task.FromResult(true), () => { }))).Message);
        coordinator.Dispose();
        // Calls after Dispose throw ObjectDisposedException.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => coordinator.CheckAsync());
    }

    [Fact]
    public async Task CoordinatorIsDisabledWithoutASourceAndRefusesDataUnderCurrent()
    {
        using var temp = new TempFolder();
        using var coordinator = new UpdateCoordinator(new("", "", false, null), temp.Path);
        // An empty source URL yields Disabled instead of an error.
        Assert.Equal(UpdatePhase.Disabled, (await coordinator.CheckAsync()).Phase);
        // A data folder under a folder named Current is refused at construction.
        Assert.Throws<InvalidOperationException>(() => new UpdateCoordinator(new("", "", false, null), Path.Combine(temp.Path, "Current", "data")));
    }

    /// <summary>
    /// With the local flag, only a loopback http URL without a key passes; without the flag, an
    /// https URL with a key is needed. Userinfo, a query or a relative URL fail even then.
    /// </summary>
    [Theory]
    [InlineData("https://updates.example.com/ralberel", "key", false, true)]
    [InlineData("http://localhost:5000/feed", "", true, true)]
    [InlineData("http://127.0.0.1:5000/", "", true, true)]
    [InlineData("https://updates.example.com/", "", false, false)]
    [InlineData("https://updates.example.com/", "", true, false)]
    [InlineData("http://updates.example.com/", "", true, false)]
    [InlineData("http://localhost:5000/", "key", false, false)]
    [InlineData("https://user@updates.example.com/", "key", false, false)]
    [InlineData("https://updates.example.com/?channel=beta", "key", false, false)]
    [InlineData("updates/feed", "key", false, false)]
    public void SourceSettingsRules(string url, string key, bool localTest, bool accepted)
    {
        var settings = new UpdateSettings(url, key, localTest, null);
        if (accepted) UpdateCoordinator.ValidateSettings(settings);
        else Assert.Throws<InvalidOperationException>(() => UpdateCoordinator.ValidateSettings(settings));
    }

    static Stream Text(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

    [Fact]
    public void SettingsOverrideWinsAndThePackagedKeyOverridesTheJson()
    {
        using var rsa = RSA.Create(2048);
        var pem = rsa.ExportSubjectPublicKeyInfoPem();
        using var temp = new TempFolder();

        // Load takes the settings folder, the packaged JSON and the packaged PEM; the packaged PEM
        // replaces the JSON's key, and the timeout defaults to 600 seconds.
        var packaged = ReleaseUpdateSettingsLoader.Load(temp.Path, Text("{\"sourceUrl\":\"https://updates.example.com/\",\"publicKeyPem\":\"ignored\"}"), Text(pem));
        Assert.Equal(new UpdateSettings("https://updates.example.com/", pem, false, TimeSpan.FromSeconds(600)), packaged.Settings);
        Assert.Null(packaged.ManualDownloadUrl);
        // An empty source URL is accepted and kept as is.
        Assert.Equal("", ReleaseUpdateSettingsLoader.Load(temp.Path, Text("{\"sourceUrl\":\"\"}"), Text("")).Settings.SourceUrl);

        File.WriteAllText(temp["update-settings.json"], JsonSerializer.Serialize(new { sourceUrl = "https://other.example.com/", publicKeyPem = pem, timeoutSeconds = 1, manualDownloadUrl = "https://other.example.com/download" }));
        // update-settings.json in the folder takes precedence over the packaged data; its 1-second
        // timeout is raised to 5, while 99,999 is capped at 3,600.
        var external = ReleaseUpdateSettingsLoader.Load(temp.Path, Text("{\"sourceUrl\":\"\"}"), Text(""));
        Assert.Equal(new UpdateSettings("https://other.example.com/", pem, false, TimeSpan.FromSeconds(5)), external.Settings);
        Assert.Equal("https://other.example.com/download", external.ManualDownloadUrl);
        Assert.Equal(TimeSpan.FromSeconds(3600), ReleaseUpdateSettingsLoader.Parse("{\"timeoutSeconds\":99999}").Settings.Timeout);
    }

    /// <summary>
    /// Malformed or mistyped JSON, a duplicate key, a fractional timeout, an unreadable key or an
    /// unsafe manual download URL give InvalidDataException; well-formed settings that fail the
    /// source rules give InvalidOperationException.
    /// </summary>
    [Theory]
    [InlineData("[]", typeof(InvalidDataException))]
    [InlineData("{\"sourceUrl\":1}", typeof(InvalidDataException))]
    [InlineData("{\"localUnsignedTest\":\"yes\"}", typeof(InvalidDataException))]
    [InlineData("{\"sourceUrl\":\"\",\"sourceUrl\":\"\"}", typeof(InvalidDataException))]
    [InlineData("{\"timeoutSeconds\":1.5}", typeof(InvalidDataException))]
    [InlineData("{\"sourceUrl\":\"https://updates.example.com/\",\"publicKeyPem\":\"not a key\"}", typeof(InvalidDataException))]
    [InlineData("{\"sourceUrl\":\"https://updates.example.com/\"}", typeof(InvalidOperationException))]
    [InlineData("{\"sourceUrl\":\"http://updates.example.com/\",\"localUnsignedTest\":true}", typeof(InvalidOperationException))]
    [InlineData("{\"manualDownloadUrl\":\"http://updates.example.com/\"}", typeof(InvalidDataException))]
    [InlineData("{\"manualDownloadUrl\":\"https://user:pw@updates.example.com/\"}", typeof(InvalidDataException))]
    public void SettingsRejections(string json, Type error) =>
        Assert.Throws(error, () => ReleaseUpdateSettingsLoader.Parse(json));

    [Fact]
    public async Task VerifiedSourceAcceptsASignedReleaseAndRefusesTampering()
    {
        using var rsa = RSA.Create(2048);
        using var temp = new TempFolder();
        using var server = new FileServer();
        server.Publish(rsa);
        var settings = new UpdateSettings(server.Url, rsa.ExportSubjectPublicKeyInfoPem(), false, TimeSpan.FromSeconds(30));
        var logger = new NullVelopackLogger();

        using (var source = await VerifiedSource.CreateAsync(settings, default))
        {
            // The package is downloaded through the source and then checked against its hash in
            // the signed manifest.
            var asset = (await source.GetReleaseFeed(logger, "Ralberel", "win", null, null!)).Assets.Single();
            await source.DownloadReleaseEntry(logger, asset, temp["good"], null, default);
            Assert.Equal(Package, File.ReadAllBytes(temp["good"]));
            await source.VerifyFileAsync(PackageName, temp["good"], default);

            server.Files[PackageName] = Encoding.UTF8.GetBytes("a swapped package");
            // A package whose bytes no longer match the manifest hash is rejected, and no file is
            // left at the target.
            await Assert.ThrowsAsync<CryptographicException>(() => source.DownloadReleaseEntry(logger, asset, temp["bad"], null, default));
            Assert.False(File.Exists(temp["bad"]));
            File.WriteAllText(temp["good"], "changed on disk");
            // VerifyFileAsync checks the file's current bytes, so an edit after download fails.
            await Assert.ThrowsAsync<CryptographicException>(() => source.VerifyFileAsync(PackageName, temp["good"], default));
        }

        server.Publish(rsa);
        // One appended space breaks the manifest signature.
        server.Files["ralberel-manifest.json"] = [.. server.Files["ralberel-manifest.json"], (byte)' '];
        await Assert.ThrowsAsync<CryptographicException>(() => VerifiedSource.CreateAsync(settings, default));

        server.Publish(rsa);
        // An extra byte in the feed breaks its manifest hash.
        server.Files["releases.win.json"] = [.. server.Files["releases.win.json"], (byte)' '];
        await Assert.ThrowsAsync<CryptographicException>(() => VerifiedSource.CreateAsync(settings, default));

        server.Publish(rsa, listPackage: false);
        // A signed manifest that leaves out the package is refused as malformed data.
        await Assert.ThrowsAsync<InvalidDataException>(() => VerifiedSource.CreateAsync(settings, default));
    }
}
