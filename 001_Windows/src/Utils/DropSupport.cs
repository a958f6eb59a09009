/*
 * Decides whether drag and drop from the shell is cut off by integrity-level isolation. It
 * compares the integrity RID of this process's token with that of the process owning the shell
 * window. isBlocked reads its own level through getIntegrityLevel and the shell's through
 * getShellIntegrityLevel, and falls back to the EnableLUA registry value via isUacDisabled only
 * when the shell side cannot be read. Any unexpected exception yields false, so an unknown state
 * is reported as not blocked.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BelvoVex.Utils;

/// <summary>
/// Source of the truth for drag and drop availability.
///
/// When this process runs at a higher integrity level than the shell, UIPI blocks
/// drops coming from Explorer.
///
/// EnableLUA is used only when the shell window cannot be queried, because UIPI
/// is a no-op when UAC is disabled.
/// </summary>
internal static class DropSupport
{
    #region Fields

    /// <summary>
    /// Shared by every logOnce call, so only the first diagnostic message of the process lifetime
    /// is written, whichever branch of isBlocked produced it.
    /// </summary>
    private static bool _isLogged;

    #endregion

    #region Constants

    private const string _uacKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
    private const uint SECURITY_MANDATORY_MEDIUM_RID = 0x2000;
    private const uint TOKEN_QUERY = 0x0008;
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    /// <summary>
    /// Information class passed to GetTokenInformation; the buffer it fills begins with a pointer
    /// to the integrity label SID.
    /// </summary>
    private const int TokenIntegrityLevel = 25;

    #endregion

    #region P/Invoke

    [DllImport("user32.dll")]
    private static extern IntPtr GetShellWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr token, int informationClass,
        IntPtr information, uint length, out uint returnLength);

    [DllImport("advapi32.dll")]
    private static extern IntPtr GetSidSubAuthorityCount(IntPtr sid);

    [DllImport("advapi32.dll")]
    private static extern IntPtr GetSidSubAuthority(IntPtr sid, uint index);

    #endregion

    #region Methods

    public static bool isBlocked()
    {
        try
        {
            var own = getIntegrityLevel(GetCurrentProcess());
            if (own == null)
                return false;

            // If the app does not need UIPI elevation, blocking is impossible.
            if (own <= SECURITY_MANDATORY_MEDIUM_RID)
                return false;

            var shell = getShellIntegrityLevel();
            if (shell == null)
            {
                // If the process or shell token cannot be queried, the EnableLUA
                // state is the only available source of the truth.
                var blocked = !isUacDisabled();
                logOnce($"[DropSupport] Failed to read the shell integrity level; fell back to EnableLUA. (blocked={blocked})");
                return blocked;
            }

            // A shell level equal to or above our own lets drops through; for example, an own
            // level of 0x3000 against a shell level of 0x2000 passes this check and is reported as
            // blocked.
            if (shell >= own)
                return false;

            logOnce($"[DropSupport] Drag and drop is blocked by UIPI. (process=0x{own:X}, shell=0x{shell:X})");
            return true;
        }
        catch (Exception ex)
        {
            norveRio.wLogger.log(ex, "[DropSupport] Failed to check whether drag and drop is blocked.");
            return false;
        }
    }

    private static void logOnce(string message)
    {
        if (_isLogged)
            return;

        _isLogged = true;
        norveRio.wLogger.log(message);
    }

    private static uint? getShellIntegrityLevel()
    {
        var shellWindow = GetShellWindow();
        if (shellWindow == IntPtr.Zero)
            return null;

        GetWindowThreadProcessId(shellWindow, out var processId);
        if (processId == 0)
            return null;

        // Limited query access is enough for OpenProcessToken; the handle is closed in the finally
        // even if reading the level throws.
        var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
        if (process == IntPtr.Zero)
            return null;

        try
        {
            return getIntegrityLevel(process);
        }
        finally
        {
            CloseHandle(process);
        }
    }

    private static uint? getIntegrityLevel(IntPtr process)
    {
        if (!OpenProcessToken(process, TOKEN_QUERY, out var token))
            return null;

        try
        {
            // This sizing call gets a zero-length buffer, so it fails but reports the byte count
            // needed, which sizes the unmanaged buffer allocated below.
            GetTokenInformation(token, TokenIntegrityLevel, IntPtr.Zero, 0, out var length);
            if (length == 0)
                return null;

            var buffer = Marshal.AllocHGlobal((int)length);
            try
            {
                if (!GetTokenInformation(token, TokenIntegrityLevel, buffer, length, out length))
                    return null;

                // The buffer starts with the label's SID pointer, and that SID lives inside the
                // same buffer, so it is read before the buffer is freed.
                var sid = Marshal.ReadIntPtr(buffer);
                if (sid == IntPtr.Zero)
                    return null;

                var countPtr = GetSidSubAuthorityCount(sid);
                var count = Marshal.ReadByte(countPtr);
                if (count == 0)
                    return null;

                // The integrity RID is the SID's last sub-authority, so with one sub-authority the
                // index is 0; a count of 0 was rejected above, so count - 1 never underflows.
                var levelPtr = GetSidSubAuthority(sid, (uint)count - 1);
                return (uint)Marshal.ReadInt32(levelPtr);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            CloseHandle(token);
        }
    }

    private static bool isUacDisabled()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(_uacKeyPath);
            var value = key?.GetValue("EnableLUA");
            // Only an integer EnableLUA of 0 counts as disabled; a missing key, a missing value or
            // a non-integer value yields false, which isBlocked turns into blocked.
            return value is int i && i == 0;
        }
        catch (Exception ex)
        {
            norveRio.wLogger.log(ex, "[DropSupport] Failed to read EnableLUA.");
            return false;
        }
    }

    #endregion
}
