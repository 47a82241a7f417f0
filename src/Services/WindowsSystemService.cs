/*
 * Windows-specific helpers for installing VMware Workstation: the Authenticode check of a file
 * (WinVerifyTrust and its signer), the MZ header test, the vmware-vmx and vmware processes, the
 * elevated start of an installer and the meaning of its exit code. Off Windows the signature
 * check always fails, so nothing unverified is ever run.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using PelsaRia.Localization;

namespace PelsaRia.Services;

public static class WindowsSystemService
{
    // WINTRUST_ACTION_GENERIC_VERIFY_V2
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(15);

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath, hFile, pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData, pSIPClientData;
        public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData, pwszURLReference;
        public uint dwProvFlags, dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);

    /// <summary>
    /// Valid only when WinVerifyTrust returns 0; any failure to check, or a machine without
    /// Windows, gives IsValid false with the reason.
    /// </summary>
    public static AuthenticodeResult VerifyAuthenticode(string path)
    {
        if (!OperatingSystem.IsWindows())
            return new AuthenticodeResult(false, null, -1, new PlatformNotSupportedException().Message);
        var pathPtr = IntPtr.Zero;
        var filePtr = IntPtr.Zero;
        try
        {
            pathPtr = Marshal.StringToHGlobalUni(Path.GetFullPath(path));
            var file = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = pathPtr };
            filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(file, filePtr, false);
            // WTD_UI_NONE (2), WTD_REVOKE_NONE (0), WTD_CHOICE_FILE (1), no state kept.
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2,
                dwUnionChoice = 1,
                pFile = filePtr
            };
            var action = GenericVerifyV2;
            var status = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            if (status != 0)
                return new AuthenticodeResult(false, null, status, new Win32Exception(status).Message);
            // No loader in X509CertificateLoader reads the signer of a signed file.
#pragma warning disable SYSLIB0057
            using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
            var publisher = signer.GetNameInfo(X509NameType.SimpleName, false);
            return new AuthenticodeResult(true, string.IsNullOrWhiteSpace(publisher) ? null : publisher, status, null);
        }
        catch (Exception ex)
        {
            return new AuthenticodeResult(false, null, -1, ex.Message);
        }
        finally
        {
            if (filePtr != IntPtr.Zero) Marshal.FreeHGlobal(filePtr);
            if (pathPtr != IntPtr.Zero) Marshal.FreeHGlobal(pathPtr);
        }
    }

    /// <summary>
    /// The signer's first word must be VMware or Broadcom, e.g. "VMware, Inc." or "Broadcom Inc.".
    /// </summary>
    public static bool IsTrustedVmwarePublisher(string? publisher)
    {
        var first = publisher?.Split([' ', ',', '.'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return string.Equals(first, "VMware", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(first, "Broadcom", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsWindowsExecutable(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return stream.ReadByte() == 'M' && stream.ReadByte() == 'Z';
        }
        catch { return false; }
    }

    /// <summary>
    /// The file version of the installer, or null when it carries none.
    /// </summary>
    public static Version? GetFileVersion(string path)
    {
        var info = FileVersionInfo.GetVersionInfo(path);
        // Four components, as in the detected VmwareInfo.ParsedVersion it is compared with.
        return info.FileMajorPart > 0
            ? new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart)
            : null;
    }

    private static int CountProcesses(string name)
    {
        var processes = Process.GetProcessesByName(name);
        foreach (var p in processes) p.Dispose();
        return processes.Length;
    }

    public static int CountRunningVirtualMachines() => CountProcesses("vmware-vmx");

    public static bool IsVmwareWorkstationOpen() => CountProcesses("vmware") > 0;

    /// <summary>
    /// Asks each VMware Workstation window to close and waits for it; returns whether one is
    /// still open.
    /// </summary>
    public static async Task<bool> CloseVmwareWorkstationAsync(CancellationToken ct)
    {
        foreach (var p in Process.GetProcessesByName("vmware"))
        {
            using (p)
            {
                p.CloseMainWindow();
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(CloseTimeout);
                try { await p.WaitForExitAsync(timeout.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            }
        }
        return IsVmwareWorkstationOpen();
    }

    /// <summary>
    /// Starts the installer through the shell with "runas" (UAC) and returns its exit code.
    /// </summary>
    public static async Task<int> RunElevatedAsync(string path, CancellationToken ct)
    {
        Process? process;
        try
        {
            process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "runas" });
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            throw new InvalidOperationException(Loc.VmwareUacDeniedError, ex);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(Loc.VmwareStartFailedError, ex);
        }
        using (process ?? throw new InvalidOperationException(Loc.VmwareStartFailedError))
        {
            await process.WaitForExitAsync(ct);
            return process.ExitCode;
        }
    }

    public static VmwareInstallerExitOutcome MapInstallerExitCode(int exitCode) => exitCode switch
    {
        0 => VmwareInstallerExitOutcome.Success,
        3010 or 1641 => VmwareInstallerExitOutcome.RebootRequired,
        1602 => VmwareInstallerExitOutcome.UserCanceled,
        _ => VmwareInstallerExitOutcome.Failed
    };
}
