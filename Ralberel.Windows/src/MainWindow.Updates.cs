using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Ralberel.Update;

namespace Ralberel.Windows;

/// <summary>
/// Update settings, the update status bar, and check, download and restart-to-update through one
/// UpdateCoordinator.
/// </summary>
public sealed partial class MainWindow
{
    UpdateCoordinator? updates;
    string? manualDownloadUrl;
    readonly DockPanel updateBar = new() { Margin = new(8, 2, 8, 4), Visibility = Visibility.Collapsed };
    readonly TextBlock updateText = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 10, 0) };
    readonly Button downloadButton = new() { Content = "下載更新", Padding = new(10, 2, 10, 2), Margin = new(2) };
    readonly Button restartButton = new() { Content = "重新啟動以更新", Padding = new(10, 2, 10, 2), Margin = new(2) };
    readonly TextBlock manualLink = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new(8, 0, 0, 0) };

    /// <summary>Loads the packaged settings (or the data folder's override) and creates the coordinator.</summary>
    void InitializeUpdates()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var element in new UIElement[] { updateText, downloadButton, restartButton, manualLink }) panel.Children.Add(element);
        updateBar.Children.Add(panel);
        var link = new Hyperlink(new Run("手動下載"));
        link.Click += (_, _) => { if (manualDownloadUrl is not null) Guard(() => Process.Start(new ProcessStartInfo(manualDownloadUrl) { UseShellExecute = true })); };
        manualLink.Inlines.Add(link);
        downloadButton.Click += (_, _) => DownloadUpdate();
        restartButton.Click += (_, _) => RestartToUpdate();
        AddMenuItem(EditorIcons.Refresh, "檢查更新", () => CheckForUpdates(true));
        try
        {
            var assembly = typeof(MainWindow).Assembly;
            using var settings = assembly.GetManifestResourceStream("Ralberel.update-settings.json")!;
            using var key = assembly.GetManifestResourceStream("Ralberel.release-public-key.pem")!;
            var configuration = ReleaseUpdateSettingsLoader.Load(paths.Data, settings, key);
            manualDownloadUrl = configuration.ManualDownloadUrl;
            updates = new UpdateCoordinator(configuration.Settings, paths.Data);
            updates.StatusChanged += status => Dispatcher.BeginInvoke(() => ShowUpdateStatus(status));
            ShowUpdateStatus(updates.Status);
        }
        catch (Exception ex)
        {
            diagnostics.Write("update-settings-failed", ex);
            ShowUpdateStatus(new(UpdatePhase.Error, Error: "更新設定無法載入，更新已停用：" + ex.Message));
        }
        ContentRendered += (_, _) =>
        {
            if (smoke)
            {
                diagnostics.Write("update-smoke-ok");
                exiting = true;
                Application.Current.Shutdown();
            }
            else if (updates?.Status.Phase == UpdatePhase.Idle) CheckForUpdates(false);
        };
        Application.Current.Exit += (_, _) => updates?.Dispose();
    }

    void ShowUpdateStatus(UpdateStatus status)
    {
        updateText.Text = status.Phase switch
        {
            UpdatePhase.Checking => "正在檢查更新…",
            UpdatePhase.Available => $"有新版本 {status.Version} 可以下載。",
            UpdatePhase.Downloading => $"正在下載更新 {status.Version}：{status.Progress}%",
            UpdatePhase.Ready => $"更新 {status.Version} 已就緒。",
            UpdatePhase.Applying => "正在套用更新…",
            UpdatePhase.Error => "更新失敗：" + status.Error,
            _ => "",
        };
        downloadButton.Visibility = status.Phase == UpdatePhase.Available ? Visibility.Visible : Visibility.Collapsed;
        restartButton.Visibility = status.Phase == UpdatePhase.Ready ? Visibility.Visible : Visibility.Collapsed;
        manualLink.Visibility = status.Phase == UpdatePhase.Error && manualDownloadUrl is not null ? Visibility.Visible : Visibility.Collapsed;
        updateBar.Visibility = updateText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Errors show in the status bar through StatusChanged; they are logged here.</summary>
    async void CheckForUpdates(bool manual)
    {
        if (updates is null || updates.Status.Phase == UpdatePhase.Disabled)
        {
            if (manual) ShowError(updates is null ? "更新設定無法載入，更新已停用。" : "此版本未設定更新來源，更新已停用。");
            return;
        }
        try
        {
            if ((await updates.CheckAsync()).Phase == UpdatePhase.Idle && manual)
            {
                updateText.Text = "目前已是最新版本。";
                updateBar.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex) { diagnostics.Write("update-check-failed", ex); }
    }

    async void DownloadUpdate()
    {
        try { await updates!.DownloadAsync(); }
        catch (Exception ex) { diagnostics.Write("update-download-failed", ex); }
    }

    /// <summary>
    /// The current document is checkpointed first (a failure cancels); the program then ends
    /// normally and keeps that checkpoint, so recovery offers it after the update.
    /// </summary>
    async void RestartToUpdate()
    {
        try
        {
            if (!await updates!.ApplyAsync(_ => { FinishText(true); return Task.FromResult(Checkpoint()); }, () =>
                {
                    keepCheckpoint = true;
                    ExitProgram();
                }))
                ShowError("目前的文件無法存成復原檢查點，已取消更新。");
        }
        catch (Exception ex) { diagnostics.Write("update-apply-failed", ex); }
    }
}
