/*
 * Locates the game installation folder by walking upward from several candidate start directories,
 * then builds the evidence folder and heartbeat file paths beneath it. The static fields are
 * initialized in textual order, so GameRoot is computed before the two paths that combine it.
 * Moving those declarations above GameRoot would hand Path.Combine a null root. Every lookup step
 * swallows its own exceptions, so resolution ends with a path and never a type-initialization
 * failure from these probes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace BriraRen.K9Sentinel.Shared
{
    /// <summary>Resolves the same K9Sentinel folders for the plugin and helper process.</summary>
    internal static class BridgeFilePaths
    {
        internal static readonly string GameRoot = ResolveGameRoot();
        internal static readonly string EvidenceFolder = Path.Combine(GameRoot,
            "Plugins", "LSPDFR", "K9Sentinel", "VehicleEvidence");
        internal static readonly string HeartbeatFile = Path.Combine(EvidenceFolder, "_companion.status");

        private static string ResolveGameRoot()
        {
            // Candidates are tried in this order: executable folder, working directory, AppDomain
            // base, then assembly location. Any probe that threw comes back null, and FindGameRoot
            // skips it.
            string[] starts = { ExecutableDirectory(), SafeCurrentDirectory(), AppDomain.CurrentDomain.BaseDirectory,
                AssemblyDirectory() };
            foreach (string start in starts)
            {
                string root = FindGameRoot(start);
                if (root != null) { return root; }
            }

            // When no candidate leads to a marked root, falls back to the executable folder, or to
            // the AppDomain base directory if that is null or empty.
            string exeDirectory = ExecutableDirectory();
            return string.IsNullOrEmpty(exeDirectory) ? AppDomain.CurrentDomain.BaseDirectory : exeDirectory;
        }

        private static string ExecutableDirectory()
        {
            try { return Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName); }
            catch { return null; }
        }

        private static string SafeCurrentDirectory()
        {
            try { return Environment.CurrentDirectory; } catch { return null; }
        }

        private static string AssemblyDirectory()
        {
            try { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
            catch { return null; }
        }

        private static string FindGameRoot(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) { return null; }
            try
            {
                var directory = new DirectoryInfo(Path.GetFullPath(path));
                // Checks the start folder and up to seven of its parents, eight levels in all, and
                // stops early at the filesystem root.
                for (int depth = 0; directory != null && depth < 8; depth++, directory = directory.Parent)
                {
                    bool hostMarker = File.Exists(Path.Combine(directory.FullName, "GTA5.exe"))
                        || File.Exists(Path.Combine(directory.FullName, "GTA5_Enhanced.exe"))
                        || File.Exists(Path.Combine(directory.FullName, "RagePluginHook.log"));
                    // A folder counts as the root only when it holds one of the three marker files
                    // and also has a Plugins subfolder.
                    if (hostMarker && Directory.Exists(Path.Combine(directory.FullName, "Plugins"))) { return directory.FullName; }
                }
            }
            catch { }
            return null;
        }
    }
}
