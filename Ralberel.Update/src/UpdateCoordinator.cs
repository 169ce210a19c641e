/*
 * Runs a check, download and apply sequence over Velopack's UpdateManager. Calls must come in that
 * order: CheckAsync stores the manager, the found update and the verified source, DownloadAsync
 * marks the update ready after verifying the package, and ApplyAsync needs that ready state. A
 * single-permit gate lets only one operation run at a time. Each state change is published through
 * Status and StatusChanged, and Dispose cancels any operation in progress through the shared
 * lifetime token.
 */
using System.Text.Json;
using System.Threading;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace Ralberel.Update;

public sealed class UpdateCoordinator : IDisposable
{
    /// <summary>
    /// The gate has one permit. Each operation takes it with a zero timeout, so a second caller
    /// fails at once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly CancellationTokenSource lifetime = new();
    private readonly UpdateSettings settings;
    private volatile bool disposed;
    private UpdateManager? manager;
    private UpdateInfo? update;
    private VerifiedSource? source;
    /// <summary>
    /// True only after a downloaded package passed verification. A new check or a failed download
    /// clears it.
    /// </summary>
    private bool ready;
    /// <summary>
    /// Once the updater has launched, this stays true, and every later operation is refused.
    /// </summary>
    private bool applying;
    public event Action<UpdateStatus>? StatusChanged;

    public UpdateStatus Status { get; private set; } = new(UpdatePhase.Idle);

    public UpdateCoordinator(UpdateSettings settings, string dataDirectory)
    {
        this.settings = settings;
        // Any path segment named "current" is rejected, in any letter case; for example,
        // C:\App\current\data throws.
        if (Path.GetFullPath(dataDirectory).Split(Path.DirectorySeparatorChar).Any(part => part.Equals(
            "current",
            StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("Update data must live outside the replaceable current directory.");
        }
        // With no source URL, the coordinator stays Disabled and skips validation, and CheckAsync
        // then returns at once.
        if (string.IsNullOrWhiteSpace(settings.SourceUrl)) {
            Set(new(UpdatePhase.Disabled)); return;
        }
        ValidateSettings(settings);
    }

    public static void InitializeVelopack() => VelopackApp.Build().Run();

    public static void ValidateSettings(UpdateSettings settings)
    {
        var uri = Uri.TryCreate(settings.SourceUrl, UriKind.Absolute, out var parsed) ? parsed : null;
        if (uri is null || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0 ||
            (uri.Scheme != Uri.UriSchemeHttps &&
             (!settings.LocalUnsignedTest || uri.Scheme != Uri.UriSchemeHttp ||
              (!uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) &&
               uri.Host != "127.0.0.1" && uri.Host != "[::1]")))) {
            throw new InvalidOperationException(
                "Update source must be HTTPS; HTTP is only allowed for explicit localhost testing.");
        }
        if (!settings.LocalUnsignedTest && string.IsNullOrWhiteSpace(settings.PublicKeyPem)) {
            throw new InvalidOperationException("A release public key is required for production updates.");
        }
        // Test mode also forbids HTTPS, so unsigned updates are confined to local HTTP.
        if (settings.LocalUnsignedTest && uri.Scheme != Uri.UriSchemeHttp) {
            throw new InvalidOperationException("Unsigned test mode is restricted to localhost HTTP.");
        }
    }

    public async Task<UpdateStatus> CheckAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (Status.Phase == UpdatePhase.Disabled) { return Status; }
        if (applying) { throw new InvalidOperationException("Update is applying."); }
        if (!await gate.WaitAsync(0, cancellationToken)) {
            throw new InvalidOperationException("An update operation is already running.");
        }
        try {
            using var operation = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                lifetime.Token);
            var operationToken = operation.Token;
            // Earlier results are cleared first, so a failed check leaves DownloadAsync and
            // ApplyAsync refusing to run.
            ready = false;
            update = null;
            Set(new(UpdatePhase.Checking));
            // The previous source is disposed before it is replaced by a fresh one.
            source?.Dispose();
            source = await VerifiedSource.CreateAsync(settings, operationToken);
            manager = new UpdateManager(
                source,
                new UpdateOptions { ExplicitChannel = "win" });
            if (!manager.IsInstalled || !manager.IsPortable) {
                throw new InvalidOperationException("Updates require a Velopack-installed portable build.");
            }
            // The wait is capped at the configured timeout, or 30 seconds when none is set.
            // WaitAsync stops waiting on timeout or cancellation.
            update = await manager.CheckForUpdatesAsync()
                .WaitAsync(
                    settings.Timeout ?? TimeSpan.FromSeconds(30),
                    operationToken);
            // A null result means no newer release, so the phase returns to Idle.
            Set(update is null
                ? new(UpdatePhase.Idle)
                : new(UpdatePhase.Available, Version: update.TargetFullRelease.Version.ToString()));
            return Status;
        }
        catch (Exception exception) {
            // The failure is published as an Error status and then rethrown; finally still
            // releases the gate.
            Set(new(UpdatePhase.Error, Error: exception.Message));
            throw;
        }
        finally { gate.Release(); }
    }

    public async Task<UpdateStatus> DownloadAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (applying) { throw new InvalidOperationException("Update is applying."); }
        if (!await gate.WaitAsync(0, cancellationToken)) {
            throw new InvalidOperationException("An update operation is already running.");
        }
        try {
            if (manager is null || update is null || source is null) {
                throw new InvalidOperationException("Check for an update first.");
            }
            Set(new(
                UpdatePhase.Downloading,
                Version: update.TargetFullRelease.Version.ToString()));
            using var downloadTimeout = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                lifetime.Token);
            // Caller cancellation, Dispose or the timeout (10 minutes by default) ends the
            // download.
            downloadTimeout.CancelAfter(settings.Timeout ?? TimeSpan.FromMinutes(10));
            await manager.DownloadUpdatesAsync(
                update,
                percent => Set(new(
                    UpdatePhase.Downloading,
                    Math.Clamp(percent, 0, 100),
                    update.TargetFullRelease.Version.ToString())),
                downloadTimeout.Token);
            var asset = update.TargetFullRelease;
            var packagesDirectory = VelopackLocator.Current.PackagesDir
                ?? throw new InvalidOperationException("Packages directory unavailable.");
            var packagePath = Path.Combine(
                packagesDirectory,
                asset.FileName);
            // ready becomes true only if this verification of the downloaded package returns
            // without throwing.
            await source.VerifyFileAsync(asset.FileName, packagePath, downloadTimeout.Token);
            ready = true;
            Set(new(UpdatePhase.Ready, 100, asset.Version.ToString()));
            return Status;
        }
        catch (Exception exception) {
            ready = false;
            Set(new(UpdatePhase.Error, Error: exception.Message));
            throw;
        }
        finally { gate.Release(); }
    }

    public async Task<bool> ApplyAsync(
        Func<CancellationToken, Task<bool>> saveAllAndCheckpoint,
        Action requestNormalExit,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (applying) { throw new InvalidOperationException("Update is applying."); }
        if (!await gate.WaitAsync(0, cancellationToken)) {
            throw new InvalidOperationException("An update operation is already running.");
        }
        var updaterLaunched = false;
        try {
            if (!ready || manager is null || update is null || source is null) {
                throw new InvalidOperationException("No verified update is ready.");
            }
            // If the save callback returns false, the method returns false without applying, and
            // applying stays false.
            if (!await saveAllAndCheckpoint(cancellationToken)) { return false; }
            var asset = update.TargetFullRelease;
            var packagesDirectory = VelopackLocator.Current.PackagesDir
                ?? throw new InvalidOperationException("Packages directory unavailable.");
            // The package is verified again, because it sits on disk between download and apply.
            await source.VerifyFileAsync(
                asset.FileName,
                Path.Combine(packagesDirectory, asset.FileName),
                cancellationToken);
            var rootDirectory = VelopackLocator.Current.RootAppDir
                ?? throw new InvalidOperationException("Portable root unavailable.");
            // An empty using block creates and then deletes a uniquely named file. This throws
            // early if the portable root is not writable.
            using (var rootWriteProbe = new FileStream(
                Path.Combine(rootDirectory, $".ralberel-update-write-probe-{Guid.NewGuid():N}"),
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 1,
                FileOptions.DeleteOnClose)) { }
            var currentDirectory = VelopackLocator.Current.AppContentDir
                ?? throw new InvalidOperationException("Current application directory unavailable.");
            // The same probe checks that the current application directory is writable.
            using (var currentWriteProbe = new FileStream(
                Path.Combine(currentDirectory, $".ralberel-update-write-probe-{Guid.NewGuid():N}"),
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 1,
                FileOptions.DeleteOnClose)) { }
            // applying is set before the updater starts, so no other operation can start during
            // shutdown.
            applying = true;
            Set(new(UpdatePhase.Applying, 100, asset.Version.ToString()));
            manager.WaitExitThenApplyUpdates(asset, false, true);
            // Marks the launch, so that a throw from requestNormalExit does not reset applying in
            // the catch below.
            updaterLaunched = true;
            requestNormalExit();
            return true;
        }
        catch (Exception exception) {
            if (!updaterLaunched) { applying = false; }
            Set(new(UpdatePhase.Error, Error: exception.Message));
            throw;
        }
        finally { gate.Release(); }
    }

    private void Set(UpdateStatus value)
    {
        Status = value;
        // After disposal, Status is still updated, but no event is raised.
        if (!disposed) { StatusChanged?.Invoke(value); }
    }

    public void Dispose()
    {
        // Repeated calls return at once, so cancellation and disposal happen only once.
        if (disposed) { return; }
        disposed = true;
        // Cancelling the lifetime token aborts any check or download in progress. The gate and
        // token source are not disposed, so late finally blocks can still release the gate; the
        // source from the last check is.
        lifetime.Cancel();
        source?.Dispose();
    }
}
