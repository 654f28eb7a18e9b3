using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Velderen.UCR10
{
    /// <summary>
    /// Loads the SDK's native binary from the per-architecture folder (x64 or x86) under the
    /// application base directory or the assembly's directory. See <see cref="Ucr10Native.Load"/>.
    /// </summary>
    internal static class NativeLoader
    {
        /// <summary>
        /// CharSet.Unicode binds LoadLibraryW, and SetLastError lets GetLastWin32Error below read
        /// this call's error.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string path);

        internal static void EnsureLoaded()
        {
            lock (Gate)
            {
                if (done)
                {
                    return;
                }

                string arch = IntPtr.Size == 8 ? "x64" : "x86";
                foreach (string dir in SearchFolders())
                {
                    // In a 64-bit process this is <base>\x64\VelderenUCR10.dll.
                    string candidate = Path.Combine(Path.Combine(dir, arch), Ucr10Native.DllName);
                    if (!File.Exists(candidate))
                    {
                        continue;
                    }

                    if (LoadLibrary(candidate) == IntPtr.Zero)
                    {
                        // Found it but couldn't load it – surface that directly rather than
                        // silently falling through to another candidate.
                        throw new DllNotFoundException(
                            "Windows couldn't load " + candidate
                            + " (error " + Marshal.GetLastWin32Error() + ")");
                    }

                    // The first copy that loads wins; later folders aren't tried.
                    break;
                }

                // This is set even when no file was found, so the search runs only once. After a
                // throw it stays false, and the next call searches again.
                done = true;
            }
        }

        private static IEnumerable<string> SearchFolders()
        {
            yield return AppDomain.CurrentDomain.BaseDirectory;
            string asmDir = Path.GetDirectoryName(typeof(NativeLoader).Assembly.Location);
            if (!string.IsNullOrEmpty(asmDir))
            {
                yield return asmDir;
            }
        }

        private static readonly object Gate = new object();
        private static bool done;
    }
}
