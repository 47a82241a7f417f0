/*
 * Runs a VMware virtual machine install from one window: it collects a machine name and
 * destination folder, validates them, then performs the whole install as a single async sequence
 * on the UI thread. The sequence fetches the manifest, makes sure VMware meets the manifest's
 * minimum version (installing or upgrading it otherwise), downloads the image into a cache folder
 * under the destination, imports it with the OVF tool, adjusts the resulting .vmx and optionally
 * deletes the cached image. ApplyViewMode switches between the config, running and finished
 * screens and is the only place that sets _isRunning, which the refresh, validation and closing
 * code read. One CancellationTokenSource per install is shared by the Cancel button and the
 * closing handler, and every step writes through AppendLog to a log file.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PelsaRia.Localization;
using PelsaRia.Services;

namespace PelsaRia;

#pragma warning disable CA1416 // This GUI installer targets Windows only.
public partial class MainWindow : Window
{
    /// <summary>
    /// Created once per window and reused by every install; the download service is also handed to
    /// the VMware install call.
    /// </summary>
    private readonly VmwareService _vmwareService = new();
    private readonly DownloadService _downloadService = new();
    private readonly VmInstallerManifestClient _manifestClient = new();

    /// <summary>
    /// Result of the most recent detection, replaced on every RefreshEnvironmentStatus.
    /// </summary>
    private VmwareInfo? _detectedVmware;
    /// <summary>
    /// Null until a manifest fetch succeeds, either at startup or during an install.
    /// </summary>
    private VmInstallerManifest? _cachedManifest;
    /// <summary>
    /// Non-null only while an install runs; Cancel and window closing check it before cancelling.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True only while the view is ViewMode.Running.
    /// </summary>
    private bool _isRunning;

    /// <summary>
    /// Set only after a fully successful install and kept until the next success, so the result
    /// buttons target the last machine created.
    /// </summary>
    private string? _lastCreatedVmxPath;
    /// <summary>
    /// Set once step 1 finishes, even if a later step fails.
    /// </summary>
    private string? _lastVmwareExePath;

    /// <summary>
    /// Serialises file appends, because AppendLog is called both on the UI thread and from the
    /// Task.Run work in the install.
    /// </summary>
    private readonly object _logLock = new();
    /// <summary>
    /// The folder is created on first write by AppendLog, not here.
    /// </summary>
    private readonly string _logFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "NordeTro", "vm-installer", "install.log");

    public MainWindow()
    {
        // Defaults are filled in after the controls exist; setting the destination text raises its
        // TextChanged handler, which refreshes cache status and validation.
        InitializeComponent();

        var defaultVmDir = VmwareService.GetDefaultVirtualMachinesDir();
        DestinationTextBox.Text = defaultVmDir;
        VmNameTextBox.Text = VmwareService.SuggestNextVmName(defaultVmDir, "NordeTro");

        // Runs before the manifest is known, so the minimum version here is the fallback.
        RefreshEnvironmentStatus();

        // The manifest fetch waits for Loaded so the window is shown before the network call.
        Loaded += MainWindow_Loaded;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Fetch the manifest once at startup so version checks reflect the
        // actual min_vmware_version declared in the manifest. A failure here
        // is non-fatal — the fallback default (26.0) is used and the real
        // error surfaces during the install attempt instead.
        try
        {
            // Fetched without a log callback or token, so nothing is written to the log and the
            // call cannot be cancelled.
            _cachedManifest = await _manifestClient.FetchAsync();
            // Skipped if an install started meanwhile; that install refreshes the status in its
            // finally block.
            if (!_isRunning) RefreshEnvironmentStatus();
        }
        catch
        {
            // Swallow — retried during Install with full error reporting.
        }
    }

    /// <summary>
    /// Re-detects VMware, styles the badge for one of three states (not installed, older than the
    /// minimum, ready), then refreshes the cache badge and validation.
    /// </summary>
    private void RefreshEnvironmentStatus()
    {
        _detectedVmware = _vmwareService.DetectVmware();

        var minVersionString = _cachedManifest?.MinVmwareVersion ?? "26.0";
        // The parsed value is compared with the detected version using <, e.g. a detected 25.0
        // against a minimum of "26.0" selects the upgrade branch.
        var minVersion = VmwareService.ParseComparableVersion(minVersionString);

        if (!_detectedVmware.IsInstalled)
        {
            VmwareStatusBadge.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x17, 0x25, 0x54));
            VmwareStatusBadge.BorderBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x1D, 0x4E, 0xD8));
            VmwareStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x93, 0xC5, 0xFD));
            VmwareStatusText.Text = Loc.StatusVmwareNotInstalled;
        }
        else if (_detectedVmware.ParsedVersion is not null &&
                 _detectedVmware.ParsedVersion < minVersion)
        {
            VmwareStatusBadge.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x45, 0x1A, 0x03));
            VmwareStatusBadge.BorderBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xD9, 0x77, 0x06));
            VmwareStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xFC, 0xD3, 0x4D));
            VmwareStatusText.Text = Loc.StatusVmwareUpgrade(
                _detectedVmware.ParsedVersion.Major,
                _detectedVmware.ParsedVersion.Minor,
                minVersionString);
        }
        else
        {
            // Shows Major.Minor, e.g. "26.1", or the fallback label when no version could be
            // parsed.
            var versionLabel = _detectedVmware.ParsedVersion is not null
                ? $"{_detectedVmware.ParsedVersion.Major}.{_detectedVmware.ParsedVersion.Minor}"
                : Loc.StatusInstalledFallback;
            VmwareStatusBadge.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x06, 0x4E, 0x3B));
            VmwareStatusBadge.BorderBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x05, 0x96, 0x69));
            VmwareStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x6E, 0xE7, 0xB7));
            VmwareStatusText.Text = Loc.StatusVmwareReady(versionLabel, _detectedVmware.MaxHardwareVersion);
        }

        RefreshCacheStatus();
        ValidateInputs();
    }

    /// <summary>
    /// Shows the cache badge with the file size when an install file is found under the
    /// destination; an empty destination hides it.
    /// </summary>
    private void RefreshCacheStatus()
    {
        var destination = DestinationTextBox.Text.Trim();
        var cached = string.IsNullOrWhiteSpace(destination)
            ? null
            : VmwareService.FindCachedInstallFile(destination);

        if (cached is not null)
        {
            var sizeLabel = DownloadService.FormatSize(new FileInfo(cached).Length);
            CacheStatusText.Text = Loc.StatusCacheWithSize(sizeLabel);
            CacheStatusBadge.Visibility = Visibility.Visible;
            // Ticks Keep when a cached file exists but never unticks it; not applied during an
            // install, whose choice was already read at its start.
            if (!_isRunning) KeepInstallFileCheckBox.IsChecked = true;
        }
        else
        {
            CacheStatusBadge.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Returns true only when the name is non-empty, has none of the forbidden characters, the
    /// destination is non-empty and destination\name does not exist yet; only the first failing
    /// rule is shown, and the Install button's enabled state is set as a side effect.
    /// </summary>
    private bool ValidateInputs()
    {
        // Does nothing while the named controls are not yet connected, so a TextChanged raised
        // before they exist cannot throw.
        if (VmNameValidationText is null || InstallButton is null) return false;

        var name = VmNameTextBox.Text.Trim();
        var destination = DestinationTextBox.Text.Trim();

        string? error = null;
        if (string.IsNullOrWhiteSpace(name))
        {
            error = Loc.ValidationEmptyName;
        }
        else if (System.Text.RegularExpressions.Regex.IsMatch(name, @"[\\/:*?""<>|]"))
        {
            error = Loc.ValidationInvalidChars;
        }
        else if (string.IsNullOrWhiteSpace(destination))
        {
            error = Loc.ValidationEmptyDest;
        }
        else
        {
            // With destination C:\VMs and name NordeTro2 the check is for C:\VMs\NordeTro2.
            var candidate = Path.Combine(destination, name);
            if (Directory.Exists(candidate))
                error = Loc.ValidationVmExists(name);
        }

        if (error is not null)
        {
            VmNameValidationText.Text = error;
            VmNameValidationText.Visibility = Visibility.Visible;
            InstallButton.IsEnabled = false;
            return false;
        }

        VmNameValidationText.Visibility = Visibility.Collapsed;
        // Valid input still leaves Install disabled while an install runs.
        InstallButton.IsEnabled = !_isRunning;
        return true;
    }

    private void VmNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ValidateInputs();
    }

    private void DestinationTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // A destination change affects both the cache badge and the folder-exists check, so both
        // are refreshed.
        RefreshCacheStatus();
        ValidateInputs();
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        // Starts in the current destination if it exists, otherwise in the default virtual
        // machines folder.
        var dialog = new OpenFolderDialog
        {
            Title = Loc.FolderPickerTitle,
            InitialDirectory = Directory.Exists(DestinationTextBox.Text)
                ? DestinationTextBox.Text
                : VmwareService.GetDefaultVirtualMachinesDir()
        };

        if (dialog.ShowDialog(this) == true)
        {
            DestinationTextBox.Text = dialog.FolderName;

            // If the picked folder already holds a folder with the current name, a new name is
            // suggested so validation does not block right away.
            if (Directory.Exists(Path.Combine(dialog.FolderName, VmNameTextBox.Text.Trim())))
            {
                VmNameTextBox.Text = VmwareService.SuggestNextVmName(dialog.FolderName, "NordeTro");
            }
        }
    }

    /// <summary>
    /// Runs the entire install; it also serves as Retry after a failure, which is why the inputs
    /// are validated again first.
    /// </summary>
    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidateInputs()) return;

        var vmName = VmNameTextBox.Text.Trim();
        var destination = DestinationTextBox.Text.Trim();
        // Options are read once here, so the run uses the values from the moment of the click.
        var keepFile = KeepInstallFileCheckBox.IsChecked == true;
        var openAfter = OpenVmwareCheckBox.IsChecked == true;

        // Switching to Running before the first await sets _isRunning, which the Loaded refresh,
        // the cache checkbox and the closing prompt depend on.
        ApplyViewMode(ViewMode.Running);
        ResetProgressUi();

        AppendLog(Loc.LogInstallStart(vmName));

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        var succeeded = false;
        // Holds the folder to delete on failure; it is set just before import and cleared once the
        // machine is complete.
        string? createdTargetDir = null;

        try
        {
            Directory.CreateDirectory(destination);

            var targetDir = Path.Combine(destination, vmName);
            // The download cache lives under the destination, so a kept image is found by
            // RefreshCacheStatus for the same destination.
            var downloadDir = VmwareService.GetDownloadCacheDir(destination);

            // Checked again because the folder could have been created after validation.
            if (Directory.Exists(targetDir))
                throw new InvalidOperationException(Loc.ErrorTargetDirExists(targetDir));

            CurrentStepTitleText.Text = Loc.Preparing;
            MainProgressBar.IsIndeterminate = true;
            ProgressPercentText.Text = "";
            ProgressDetailText.Text = Loc.ManifestFetchingDetail;
            // Fetched again for every install with logging and cancellation; the fresh copy
            // replaces the startup one for later status checks.
            var manifest = await _manifestClient.FetchAsync(onLog: AppendLog, ct: ct);
            _cachedManifest = manifest;
            AppendLog(Loc.ManifestFetchedLog);

            SetStepState(1, StepState.Active);
            CurrentStepTitleText.Text = Loc.Step1CheckingTitle;
            MainProgressBar.IsIndeterminate = true;
            ProgressPercentText.Text = "";
            ProgressDetailText.Text = Loc.Step1CheckingDetail;

            // Detected anew rather than reusing _detectedVmware, so the decision reflects the
            // machine as it is now.
            var vmInfo = _vmwareService.DetectVmware();
            var minRequiredVersion = VmwareService.ParseComparableVersion(manifest.MinVmwareVersion);
            var rebootRequired = false;

            var needsInstall = !vmInfo.IsInstalled;
            // As in the status badge, an unparseable version is not upgraded.
            var needsUpgrade = vmInfo.IsInstalled &&
                               vmInfo.ParsedVersion is not null &&
                               vmInfo.ParsedVersion < minRequiredVersion;

            if (needsInstall || needsUpgrade)
            {
                CurrentStepTitleText.Text = needsUpgrade ? Loc.Step1UpgradingTitle : Loc.Step1InstallingTitle;

                // Progress<T> created on the UI thread posts its callbacks back to it, so the
                // lambda may touch controls directly.
                var installProgress = new System.Progress<DownloadProgressInfo>(p =>
                {
                    // A total of zero or less means an unknown size: the bar goes indeterminate
                    // and no percentage is shown.
                    MainProgressBar.IsIndeterminate = p.TotalBytes <= 0;
                    MainProgressBar.Value = p.Percent;
                    ProgressPercentText.Text = p.TotalBytes > 0 ? $"{p.Percent:0} %" : "";
                    ProgressDetailText.Text = p.StatusText;
                });

                rebootRequired = await _vmwareService.InstallOrUpgradeVmwareAsync(
                    _downloadService,
                    manifest.VmwareInstaller.Url,
                    manifest.VmwareInstaller.Sha256,
                    downloadDir,
                    isUpgrade: needsUpgrade,
                    currentVersion: vmInfo.ParsedVersion,
                    installProgress,
                    onPhase: status => Dispatcher.Invoke(() =>
                    {
                        MainProgressBar.IsIndeterminate = true;
                        ProgressPercentText.Text = "";
                        ProgressDetailText.Text = status;
                    }),
                    onLog: AppendLog,
                    ct: ct);

                // Re-detected after installing because the OVF tool path is needed for the import
                // and did not exist before.
                vmInfo = _vmwareService.DetectVmware();
                if (!vmInfo.IsInstalled || vmInfo.OvfToolPath is null)
                    throw new InvalidOperationException(Loc.ErrorOvfToolNotFound);
            }
            else
            {
                // Logs "OK" when no raw version string was found.
                AppendLog(Loc.LogVmwareDetected(
                    vmInfo.RawVersion ?? "OK",
                    vmInfo.MaxHardwareVersion));
            }

            SetStepState(1, StepState.Done);
            _lastVmwareExePath = vmInfo.VmwareExe;

            SetStepState(2, StepState.Active);
            CurrentStepTitleText.Text = Loc.Step2Title;
            MainProgressBar.IsIndeterminate = false;
            MainProgressBar.Value = 0;
            ProgressPercentText.Text = "0 %";
            ProgressDetailText.Text = Loc.Step2ConnectingDetail;

            // Same handling as the install progress but with one decimal, e.g. "42.5 %".
            var downloadProgress = new System.Progress<DownloadProgressInfo>(p =>
            {
                MainProgressBar.IsIndeterminate = p.TotalBytes <= 0;
                MainProgressBar.Value = p.Percent;
                ProgressPercentText.Text = p.TotalBytes > 0 ? $"{p.Percent:0.0} %" : "";
                ProgressDetailText.Text = p.StatusText;
            });

            var ovaPath = await _downloadService.DownloadFileAsync(
                manifest.Ova.Url,
                downloadDir,
                "NordeTro.ova",
                Loc.VmImageName,
                downloadProgress,
                onLog: AppendLog,
                ct: ct,
                expectedSha256: manifest.Ova.Sha256);

            SetStepState(2, StepState.Done);

            SetStepState(3, StepState.Active);
            CurrentStepTitleText.Text = Loc.Step3Title;
            MainProgressBar.IsIndeterminate = false;
            MainProgressBar.Value = 0;
            ProgressPercentText.Text = "0 %";
            ProgressDetailText.Text = Loc.Step3ExtractingInitDetail;

            // Values go straight into a bar with Maximum 100, so they are read as percentages.
            var extractProgress = new System.Progress<double>(pct =>
            {
                MainProgressBar.Value = pct;
                ProgressPercentText.Text = $"{pct:0} %";
                ProgressDetailText.Text = Loc.Step3ExtractingDetail(pct);
            });

            // Checked a third time right before import, since the downloads may have taken long.
            if (Directory.Exists(targetDir))
                throw new InvalidOperationException(Loc.ErrorTargetDirExists(targetDir));

            // Set only after the existence check, so a folder that was already there is never
            // deleted by the failure handlers.
            createdTargetDir = targetDir;
            var vmxPath = await _vmwareService.ImportOvaAsync(
                vmInfo.OvfToolPath,
                ovaPath,
                targetDir,
                vmName,
                extractProgress,
                onLog: AppendLog,
                ct: ct);

            MainProgressBar.IsIndeterminate = true;
            ProgressPercentText.Text = "";
            ProgressDetailText.Text = Loc.Step3FinalizingDetail;
            // The .vmx edit and file cleanup run off the UI thread; the token only stops the work
            // from starting if cancellation came first.
            await Task.Run(() =>
            {
                _vmwareService.ConfigureVmx(vmxPath, vmInfo.MaxHardwareVersion, AppendLog);

                if (!keepFile)
                {
                    AppendLog(Loc.LogDeletingTempFile);
                    VmwareService.TryDelete(ovaPath);

                    // The cache folder is removed only when empty, so other files in it are left
                    // alone.
                    if (Directory.Exists(downloadDir) && Directory.GetFileSystemEntries(downloadDir).Length == 0)
                    {
                        VmwareService.TryDeleteDirectory(downloadDir);
                    }
                }
                else
                {
                    AppendLog(Loc.LogKeepingInstallFile(ovaPath));
                }
            }, ct);

            SetStepState(3, StepState.Done);

            // From here the machine is complete, so nothing later deletes its folder.
            createdTargetDir = null;

            MainProgressBar.IsIndeterminate = false;
            MainProgressBar.Value = 100;
            ProgressPercentText.Text = "100 %";
            CurrentStepTitleText.Text = Loc.VmReadyTitle(vmName);
            ProgressDetailText.Text = keepFile ? Loc.ProgressDoneKept : Loc.ProgressDoneDeleted;

            _lastCreatedVmxPath = vmxPath;

            // When a reboot is required a warning banner is shown and VMware is not opened
            // automatically.
            if (rebootRequired)
            {
                ShowResultBanner(
                    isSuccess: true,
                    isWarning: true,
                    title: Loc.ResultRebootTitle(vmName),
                    body: Loc.ResultRebootBody);
            }
            else
            {
                ShowResultBanner(
                    isSuccess: true,
                    isWarning: false,
                    title: Loc.ResultSuccessTitle(vmName),
                    body: Loc.ResultSuccessBody(vmxPath));

                // A failure to open VMware is only logged; the install still counts as successful.
                if (openAfter && !string.IsNullOrEmpty(vmInfo.VmwareExe))
                {
                    AppendLog(Loc.LogOpeningVmware);
                    try
                    {
                        VmwareService.OpenVmInVmware(vmInfo.VmwareExe, vmxPath);
                    }
                    catch (Exception ex)
                    {
                        AppendLog($"{Loc.LogErrorPrefix} {ex.Message}");
                    }
                }
            }

            succeeded = true;
        }
        catch (OperationCanceledException oce)
        {
            // Removes a partly imported machine folder.
            if (createdTargetDir is not null) VmwareService.TryDeleteDirectory(createdTargetDir);

            // Distinguishes a cancel through this token from a cancellation raised another way,
            // whose message is then logged and shown.
            var userCanceled = ct.IsCancellationRequested;
            AppendLog(userCanceled ? Loc.LogCanceledByUser : oce.Message);

            MainProgressBar.IsIndeterminate = false;
            CurrentStepTitleText.Text = Loc.CanceledTitle;
            ProgressDetailText.Text = Loc.CanceledDetail;

            ShowResultBanner(
                isSuccess: false,
                isWarning: true,
                title: Loc.CanceledBannerTitle,
                body: userCanceled
                    ? Loc.CanceledBannerBody
                    : $"{oce.Message} {Loc.CanceledBannerBody}");
        }
        catch (Exception ex)
        {
            // Any other failure removes the partial folder and shows the exception message as the
            // banner body.
            if (createdTargetDir is not null) VmwareService.TryDeleteDirectory(createdTargetDir);

            AppendLog($"{Loc.LogErrorPrefix} {ex.Message}");

            MainProgressBar.IsIndeterminate = false;
            CurrentStepTitleText.Text = Loc.ErrorOccurredTitle;
            ProgressDetailText.Text = "";

            ShowResultBanner(
                isSuccess: false,
                isWarning: false,
                title: Loc.ErrorBannerTitle,
                body: ex.Message);
        }
        finally
        {
            // The source is disposed and cleared before the view changes, so Cancel and closing no
            // longer see a running install.
            _cts?.Dispose();
            _cts = null;
            ApplyViewMode(succeeded ? ViewMode.FinishedSuccess : ViewMode.FinishedError);
            // Refreshes because VMware may now be installed and the target folder may now exist,
            // which validation then reports.
            RefreshEnvironmentStatus();
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Cancels at most once; the button stays disabled and relabelled until ApplyViewMode
        // resets it.
        if (_cts is not null && !_cts.IsCancellationRequested)
        {
            CancelButton.IsEnabled = false;
            CancelButton.Content = Loc.CancelingButton;
            _cts.Cancel();
        }
    }

    private void OpenVmButton_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless both paths are known and the .vmx still exists.
        if (!string.IsNullOrEmpty(_lastVmwareExePath) &&
            !string.IsNullOrEmpty(_lastCreatedVmxPath) &&
            File.Exists(_lastCreatedVmxPath))
        {
            try
            {
                VmwareService.OpenVmInVmware(_lastVmwareExePath, _lastCreatedVmxPath);
            }
            catch (Exception ex)
            {
                AppendLog($"{Loc.LogErrorPrefix} {ex.Message}");
            }
        }
    }

    private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // Opens the folder of the last created .vmx, or the destination text when no machine was
        // created yet.
        var folder = !string.IsNullOrEmpty(_lastCreatedVmxPath)
            ? Path.GetDirectoryName(_lastCreatedVmxPath)
            : DestinationTextBox.Text;

        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
        {
            try
            {
                // The path is quoted so folders with spaces reach Explorer as one argument.
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppendLog($"{Loc.LogErrorPrefix} {ex.Message}");
            }
        }
    }

    private void OpenLogButton_Click(object sender, RoutedEventArgs e)
    {
        if (File.Exists(_logFilePath))
        {
            try
            {
                // Shell execution opens the log with the application associated with its file
                // type.
                Process.Start(new ProcessStartInfo(_logFilePath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppendLog($"{Loc.LogErrorPrefix} {ex.Message}");
            }
        }
    }

    private void BackToConfigButton_Click(object sender, RoutedEventArgs e)
    {
        // Refreshes so a name that is now taken is flagged before another attempt.
        ApplyViewMode(ViewMode.Config);
        RefreshEnvironmentStatus();
        VmNameTextBox.Focus();
    }

    private void CreateAnotherButton_Click(object sender, RoutedEventArgs e)
    {
        // A fresh name is suggested first so the config view does not open already failing
        // validation.
        VmNameTextBox.Text = VmwareService.SuggestNextVmName(
            DestinationTextBox.Text.Trim(), "NordeTro");
        ApplyViewMode(ViewMode.Config);
        RefreshEnvironmentStatus();
        VmNameTextBox.Focus();
        // The suggested name is selected so typing replaces it.
        VmNameTextBox.SelectAll();
    }

    /// <summary>
    /// Screens of the window: the form, the running install, and the two finished outcomes.
    /// </summary>
    private enum ViewMode
    {
        Config,
        Running,
        FinishedSuccess,
        FinishedError
    }

    /// <summary>
    /// Sets _isRunning and every mode-dependent visibility in one place; config shows the form,
    /// every other mode shows the progress card.
    /// </summary>
    private void ApplyViewMode(ViewMode mode)
    {
        _isRunning = mode == ViewMode.Running;

        ConfigCard.Visibility = mode == ViewMode.Config ? Visibility.Visible : Visibility.Collapsed;
        ConfigCard.IsEnabled = mode == ViewMode.Config;

        ProgressCard.Visibility = mode == ViewMode.Config ? Visibility.Collapsed : Visibility.Visible;

        // The banner is hidden only on return to config, so finished modes keep the one just
        // shown.
        if (mode == ViewMode.Config)
            ResultBanner.Visibility = Visibility.Collapsed;

        CancelButton.Visibility = mode == ViewMode.Running ? Visibility.Visible : Visibility.Collapsed;
        CancelButton.IsEnabled = mode == ViewMode.Running;
        CancelButton.Content = Loc.CancelButton;

        // Back appears only after an error; after success the banner's Create another leads back
        // instead.
        BackToConfigButton.Visibility = mode == ViewMode.FinishedError ? Visibility.Visible : Visibility.Collapsed;

        // Validation runs after _isRunning is updated, so its side effect on the Install button's
        // enabled state matches the new mode; Retry is offered only if the inputs are still valid.
        var canRetry = mode != ViewMode.Running && ValidateInputs();
        var showRetry = mode == ViewMode.FinishedError && canRetry;
        InstallButton.Visibility = mode == ViewMode.Config || showRetry
            ? Visibility.Visible
            : Visibility.Collapsed;
        InstallButton.Content = mode == ViewMode.FinishedError ? Loc.RetryButton : Loc.InstallButton;

        if (mode == ViewMode.FinishedError)
        {
            // Without Retry, Back spans both columns and drops its right margin, filling the row
            // alone.
            Grid.SetColumnSpan(BackToConfigButton, showRetry ? 1 : 2);
            BackToConfigButton.Margin = showRetry
                ? new Thickness(0, 0, 10, 0)
                : new Thickness(0);
        }
        else
        {
            Grid.SetColumnSpan(BackToConfigButton, 1);
            BackToConfigButton.Margin = new Thickness(0, 0, 10, 0);
        }
    }

    /// <summary>
    /// Clears the progress card and sets all three steps to pending before a new run.
    /// </summary>
    private void ResetProgressUi()
    {
        ProgressCard.Visibility = Visibility.Visible;
        ResultBanner.Visibility = Visibility.Collapsed;
        ResultActionsPanel.Visibility = Visibility.Collapsed;
        MainProgressBar.IsIndeterminate = false;
        MainProgressBar.Value = 0;
        ProgressPercentText.Text = "0 %";
        ProgressDetailText.Text = "";
        SetStepState(1, StepState.Pending);
        SetStepState(2, StepState.Pending);
        SetStepState(3, StepState.Pending);
    }

    private enum StepState { Pending, Active, Done }

    /// <summary>
    /// Steps are 1 to 3; any other number maps to step 3.
    /// </summary>
    private void SetStepState(int step, StepState state)
    {
        var (textBlock, label) = step switch
        {
            1 => (Step1Text, Loc.Step1Label),
            2 => (Step2Text, Loc.Step2Label),
            _ => (Step3Text, Loc.Step3Label),
        };

        switch (state)
        {
            case StepState.Pending:
                textBlock.Text = $"○  {label}";
                textBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x8B, 0x94, 0x9E));
                textBlock.FontWeight = FontWeights.Normal;
                break;
            case StepState.Active:
                textBlock.Text = $"●  {label}";
                textBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x60, 0xA5, 0xFA));
                textBlock.FontWeight = FontWeights.SemiBold;
                break;
            case StepState.Done:
                textBlock.Text = $"✓  {label}";
                textBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x34, 0xD3, 0x99));
                textBlock.FontWeight = FontWeights.Normal;
                break;
        }
    }

    /// <summary>
    /// Styles the banner as plain success, warning (success needing a reboot, or a cancel) or
    /// error; the action buttons appear only on success, Open VM only on plain success, and Open
    /// log only on error when the log file exists.
    /// </summary>
    private void ShowResultBanner(bool isSuccess, bool isWarning, string title, string body)
    {
        ResultBanner.Visibility = Visibility.Visible;
        ResultBannerTitle.Text = title;
        ResultBannerBody.Text = body;

        if (isSuccess && !isWarning)
        {
            ResultBanner.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x06, 0x4E, 0x3B));
            ResultBanner.BorderBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x10, 0xB9, 0x81));
            ResultBannerTitle.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xA7, 0xF3, 0xD0));
            ResultBannerBody.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xD1, 0xFA, 0xE5));
            ResultActionsPanel.Visibility = Visibility.Visible;
            OpenVmButton.Visibility = Visibility.Visible;
        }
        else if (isWarning)
        {
            ResultBanner.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x45, 0x1A, 0x03));
            ResultBanner.BorderBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B));
            ResultBannerTitle.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xFD, 0xE6, 0x8A));
            ResultBannerBody.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xFE, 0xF3, 0xC7));
            ResultActionsPanel.Visibility = isSuccess ? Visibility.Visible : Visibility.Collapsed;
            OpenVmButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            ResultBanner.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x45, 0x0A, 0x0A));
            ResultBanner.BorderBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xEF, 0x44, 0x44));
            ResultBannerTitle.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xFE, 0xCA, 0xCA));
            ResultBannerBody.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xFE, 0xE2, 0xE2));
            ResultActionsPanel.Visibility = Visibility.Collapsed;
        }

        OpenLogButton.Visibility =
            !isSuccess && !isWarning && File.Exists(_logFilePath)
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    /// <summary>
    /// Writes each line to Trace and appends it to the log file with a timestamp.
    /// </summary>
    private void AppendLog(string message)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
        Trace.WriteLine(line);
        try
        {
            // The lock keeps appends from the UI thread and from Task.Run work from interleaving.
            lock (_logLock)
            {
                var dir = Path.GetDirectoryName(_logFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.AppendAllText(_logFilePath, line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
            // Intentional: logging must never throw because the install transcript
            // is diagnostic-only and a write failure must not abort the install itself.
        }
    }

    /// <summary>
    /// During an install, asks before closing; No keeps the window open, Yes cancels the install
    /// token and lets the close proceed without waiting for the install to unwind.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_isRunning)
        {
            var result = MessageBox.Show(this,
                Loc.CloseConfirmBody,
                Loc.CloseConfirmTitle,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }

            _cts?.Cancel();
        }
    }
}
#pragma warning restore CA1416
