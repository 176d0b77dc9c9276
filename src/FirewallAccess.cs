/*
 * Keeps one named inbound Windows Firewall rule that lets this executable accept TCP on a given
 * port. Apply reads the rule through the firewall COM policy, then returns early or runs netsh in
 * an elevated, hidden cmd.exe, re-checking after an add. IsConfigured runs the same check without
 * changing anything.
 */
using System.Diagnostics;

namespace EndpointPilot;

internal static class FirewallAccess
{
    /// <summary>
    /// netsh deletes and adds by this name, and RuleMatches looks it up by the same name, so all of
    /// them reach one rule.
    /// </summary>
    private const string RuleName = "EndpointPilotDirect";

    public static bool IsConfigured(int port)
    {
        var executable = Environment.ProcessPath;
        return !string.IsNullOrEmpty(executable) && RuleMatches(executable, port, out _);
    }

    // The rule is a separate UAC-elevated firewall command because the application runs
    // as the signed-in user rather than as Administrator.
    public static FirewallResult Apply(bool enabled, int port)
    {
        var executable = Environment.ProcessPath;
        // The path goes inside double quotes on a cmd.exe line, where a quote would end the
        // quoting and a percent sign could expand as a variable.
        if (string.IsNullOrEmpty(executable) ||
            executable.Contains('"') ||
            executable.Contains('%'))
        {
            return FirewallResult.Failed;
        }

        var alreadyConfigured = RuleMatches(executable, port, out var ruleExists);
        if (enabled)
        {
            if (alreadyConfigured)
            {
                return FirewallResult.Unchanged;
            }

            // Deleting first replaces a same-named rule with the wrong port or path instead of
            // adding a second one; & runs the add even when no rule existed to delete.
            var command = $"netsh advfirewall firewall delete rule name={RuleName} & " +
                $"netsh advfirewall firewall add rule name={RuleName} dir=in action=allow " +
                $"protocol=TCP localport={port} program=\"{executable}\" enable=yes profile=any";
            return RunElevated(command) && RuleMatches(executable, port, out _)
                ? FirewallResult.Added
                : FirewallResult.Failed;
        }

        // Disabling needs only existence, so a mismatched rule with this name is still removed.
        if (!ruleExists)
        {
            return FirewallResult.Unchanged;
        }

        return RunElevated($"netsh advfirewall firewall delete rule name={RuleName}")
            ? FirewallResult.Removed
            : FirewallResult.Failed;
    }

    private static bool RunElevated(string command)
    {
        try
        {
            // runas with shell execute raises the UAC prompt; /s makes cmd strip only the outer
            // quotes, keeping program="..." intact.
            using var process = Process.Start(new ProcessStartInfo("cmd.exe", $"/s /c \"{command}\"")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            });
            // A declined UAC prompt throws Win32Exception, caught below; a process still running
            // after 30 seconds counts as failure.
            return process is not null && process.WaitForExit(30_000) && process.ExitCode == 0;
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    // Only the exact rule name and executable path count as the managed rule.
    private static bool RuleMatches(string path, int port, out bool exists)
    {
        exists = false;
        try
        {
            var policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (policyType is null)
            {
                return false;
            }

            dynamic policy = Activator.CreateInstance(policyType)!;
            dynamic rule;
            try
            {
                rule = policy.Rules[RuleName];
            }
            catch (Exception error) when (error is FileNotFoundException or System.Runtime.InteropServices.COMException)
            {
                return false;
            }

            exists = true;
            // Direction, action and protocol are read back to match dir=in, action=allow and
            // protocol=TCP of the add command; the port compares as exact text, so "8080" matches
            // 8080 but a list does not.
            return (bool)rule.Enabled &&
                   (int)rule.Direction == 1 &&
                   (int)rule.Action == 1 &&
                   (int)rule.Protocol == 6 &&
                   string.Equals((string)rule.LocalPorts, port.ToString(), StringComparison.Ordinal) &&
                   string.Equals((string)rule.ApplicationName, path, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception error) when (error is System.Runtime.InteropServices.COMException or InvalidCastException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            return false;
        }
    }
}
