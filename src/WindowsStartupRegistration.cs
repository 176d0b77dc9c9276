/*
 * Turns sign-in autostart on or off for the current user through the per-user Run registry value,
 * and tells whether this process was started that way. Enabling writes the quoted executable path
 * followed by StartupArgument. WasLaunchedByWindowsStartup later looks for that same argument, so
 * both must use the same constant.
 */
using Microsoft.Win32;
using System.Security;
using System.Windows.Forms;
using System.Linq;

namespace EndpointPilot;

internal static class WindowsStartupRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApplicationName = "EndpointPilot";
    public const string StartupArgument = "--startup";

    public static bool WasLaunchedByWindowsStartup()
    {
        // Skip(1) drops the executable path so only real arguments are matched, ignoring case.
        return Environment.GetCommandLineArgs()
            .Skip(1)
            .Contains(
                StartupArgument,
                StringComparer.OrdinalIgnoreCase);
    }

    public static bool TrySetEnabled(bool enabled, out string error)
    {
        try
        {
            using RegistryKey? runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            if (runKey is null)
            {
                error = Loc.T("Não foi possível aceder à configuração de arranque do Windows.");
                return false;
            }

            if (enabled)
            {
                // Quote the executable path so the Run command is parsed correctly
                // even if the installation directory contains spaces.
                string? applicationPath = Application.ExecutablePath;
                if (string.IsNullOrWhiteSpace(applicationPath))
                {
                    error = Loc.T("Não foi possível determinar o caminho do EndpointPilot.");
                    return false;
                }

                // The stored command is the quoted path, a space, then --startup, which the launch
                // check relies on.
                runKey.SetValue(
                    ApplicationName,
                    $"\"{applicationPath}\" {StartupArgument}",
                    RegistryValueKind.String);
            }
            else
            {
                // Passing false lets disabling succeed even when autostart was never enabled.
                runKey.DeleteValue(ApplicationName, throwOnMissingValue: false);
            }

            // Success always leaves error empty rather than null, since the out value must be
            // assigned.
            error = string.Empty;
            return true;
        }
        // Registry writes can fail with disk/security/argument errors. Keep the
        // exception type narrow enough that real bugs still surface elsewhere.
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is SecurityException ||
            exception is ArgumentException)
        {
            error = exception.Message;
            return false;
        }
    }
}
