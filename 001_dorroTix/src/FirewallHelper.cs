using System;
using System.Diagnostics;
using System.Linq;

namespace dorroTix
{
    /// <summary>
    /// Helper class to handle prerequisites for operation in Workstation
    /// networking environment or other environments where exceptions are disabled by default
    /// </summary>
    public class FirewallHelper
    {
        /// <summary>
        /// Allows Path as exception in default Windows Firewall.
        /// </summary>
        /// <param name="appPath">path tp application</param>
        /// <param name="AliasName">nice looking alias for exception alias</param>
        public static void Allow(string appPath, string AliasName)
        {
            // Double quotes are stripped so a value cannot end its quoted netsh argument and add
            // options. Null passes through unchanged.
            appPath = Sanitize(appPath);
            AliasName = Sanitize(AliasName);
            IsXp();
            if (IsXp())
            {
                RunNetsh("firewall add allowedprogram name=\"" + AliasName + "\" mode=ENABLE scope=ALL profile=ALL program=\"" + appPath + "\"");
                RunNetsh("firewall add allowedprogram name=\"" + AliasName + "\" mode=ENABLE scope=ALL profile=ALL program=\"" + appPath + "\"");
            }
            else
                RunNetsh("advfirewall firewall add rule program=\"" + appPath + "\" name=\"" + AliasName + "\" dir=in action=allow enable=yes");

        }
        /// <summary>
        /// Removes specified rule from firewall configuration
        /// </summary>
        /// <param name="appPath">application path</param>
        /// <param name="AliasName">nice looking alias of exception</param>
        public static void Clear(string appPath, string AliasName)
        {
            appPath = Sanitize(appPath);
            AliasName = Sanitize(AliasName);
            if (IsXp())
                RunNetsh("firewall delete allowedprogram \"" + AliasName + "\" profile=ALL");
            else
                RunNetsh("advfirewall firewall delete rule name=all program=\"" + appPath + "\" profile=ALL");

        }
        private static string Sanitize(string value)
        {
            return value == null ? null : value.Replace("\"", "");
        }
        /// <summary>
        /// Exit code 0 from "netsh firewall" selects the older firewall syntax. Any other code
        /// selects advfirewall. Blocks until netsh exits.
        /// </summary>
        private static bool IsXp()
        {
            Process proc = new Process();
            proc.StartInfo.FileName = "netsh";
            proc.StartInfo.Arguments = "firewall";
            proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.RedirectStandardInput = true;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.UseShellExecute = false;
            proc.Start();
            proc.WaitForExit();
            return proc.ExitCode == 0;
        }
        /// <summary>
        /// Does not wait for netsh or check its exit code, so the rule may not exist yet when Allow
        /// or Clear returns.
        /// </summary>
        private static void RunNetsh(string s)
        {

            Process proc = new Process();
            proc.StartInfo.FileName = "netsh";
            proc.StartInfo.Arguments = s;

            proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.RedirectStandardInput = true;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.UseShellExecute = false;
            proc.Start();
        }

    }
}
