/*
 * Threading and registry helpers. The counter is an interlocked count. The monitor polls a
 * registry key on a thread-pool timer and compares the text built from each value name and value.
 * It calls the handler on that timer thread whenever the text differs from the last reading.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace Branevan.Utils
{
    /// <summary>
    /// A thread-safe count.
    /// </summary>
    public class Counter
    {
        private int value;

        /// <summary>
        /// Both return the value after the change: from 0, Add returns 1, and Sub then returns 0.
        /// </summary>
        public int Add() { return Interlocked.Increment(ref value); }
        public int Sub() { return Interlocked.Decrement(ref value); }
    }

    public class RegistryChangeEventArgs : EventArgs
    {
    }

    public delegate void RegistryChangeHandler(object sender, RegistryChangeEventArgs e);

    /// <summary>
    /// Watches the values of a registry key from its construction: reads them every two seconds and calls
    /// the handler when they differ from the last reading.
    /// </summary>
    public class RegistryChangeMonitor
    {
        private readonly string key;
        private readonly RegistryChangeHandler handler;
        private readonly Timer timer;
        private string lastValues;

        public RegistryChangeMonitor(string key, RegistryChangeHandler handler)
        {
            this.key = key;
            this.handler = handler;
            // The first reading is taken before the timer starts, so values already present do not
            // count as a change.
            lastValues = ReadValues();
            // The first check comes after two seconds, then one every two seconds; the field keeps
            // the timer alive with the monitor.
            timer = new Timer(Check, null, 2000, 2000);
        }

        private string ReadValues()
        {
            try
            {
                // The key splits at its first backslash: "HKEY_CURRENT_USER\Software\X" gives the
                // hive name and "Software\X". Any hive name other than HKEY_LOCAL_MACHINE reads
                // the current user. A missing key or any exception reads as empty, so a key
                // appearing or vanishing counts as a change.
                string[] path = key.Split(new[] { '\\' }, 2);
                RegistryKey hive = path[0] == "HKEY_LOCAL_MACHINE" ? Registry.LocalMachine : Registry.CurrentUser;
                using (RegistryKey opened = hive.OpenSubKey(path[1]))
                    return opened == null ? string.Empty : string.Join("\n", opened.GetValueNames().Select(n => n + "=" + opened.GetValue(n)));
            }
            catch
            {
                return string.Empty;
            }
        }

        private void Check(object state)
        {
            string values = ReadValues();
            if (values == lastValues)
                return;

            lastValues = values;
            handler(this, new RegistryChangeEventArgs());
        }
    }
}
