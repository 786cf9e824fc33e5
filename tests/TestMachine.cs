/*
 * Redirects Mono's registry store and %windir% into a fresh temp folder, so ServerManager loads
 * applicationHost.config from under Root. SetKey writes or deletes HKLM values there, and
 * NewApplicationHostConfig resets that file. The static constructor runs before any member is
 * used, so both variables are set first.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace Tests
{
    /// <summary>
    /// Points Mono's registry and %windir% at a test folder before the code under test reads them.
    /// </summary>
    internal static class TestMachine
    {
        /// <summary>
        /// The GUID gives each run its own folder.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "selsavio-tests-" + Guid.NewGuid().ToString("N"));

        public static readonly string ApplicationHostConfig = Path.Combine(Root, "windir", "system32", "inetsrv", "config", "applicationHost.config");

        static TestMachine()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("windir", Path.Combine(Root, "windir"));
            // NewApplicationHostConfig needs this folder to exist before it writes the file.
            Directory.CreateDirectory(Path.GetDirectoryName(ApplicationHostConfig));
        }

        /// <summary>
        /// HKLM\keyPath with those values; a null value is deleted, and null values delete the key.
        /// </summary>
        public static void SetKey(string keyPath, params object[] namesAndValues)
        {
            if (namesAndValues == null)
            {
                // false: a missing key is not an error.
                Registry.LocalMachine.DeleteSubKeyTree(keyPath, false);
                return;
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                // Pairs of name then value: ("Port", 80, "Old", null) sets Port and deletes Old.
                for (int i = 0; i < namesAndValues.Length; i += 2)
                {
                    if (namesAndValues[i + 1] == null)
                    {
                        // false: a missing value is not an error.
                        key.DeleteValue((string)namesAndValues[i], false);
                    }
                    else
                    {
                        key.SetValue((string)namesAndValues[i], namesAndValues[i + 1]);
                    }
                }
            }
        }

        public static void NewApplicationHostConfig()
        {
            File.WriteAllText(ApplicationHostConfig, "<configuration />");
        }
    }
}
