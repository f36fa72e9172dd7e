/*
 * Part of the stand-ins for the Office interop assemblies (Word and Excel do not run here): the
 * work is handed on to LibreOffice's soffice from Debian's packages. Both stand-ins compile this file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Microsoft.Office.Interop
{
    internal static class Soffice
    {
        private static readonly object Gate = new object();

        // Converts the file to a PDF at pdfPath with a headless LibreOffice on a profile of its own.
        public static void ExportPdf(string file, string pdfPath)
        {
            file = LinuxPath(file);
            pdfPath = LinuxPath(pdfPath);
            string outDir = Path.GetDirectoryName(pdfPath);
            string written = Path.Combine(outDir, Path.GetFileNameWithoutExtension(file) + ".pdf");
            File.Delete(written);
            File.Delete(pdfPath);

            string profile = Path.Combine(Path.GetTempPath(), "office-stub-export-" + typeof(Soffice).Assembly.GetName().Name);
            string errors;
            lock (Gate)
            {
                Process process = Start(profile, $"--headless --nologo --norestore --convert-to pdf --outdir \"{outDir}\" \"{file}\"", true);
                process.StandardOutput.ReadToEnd();
                errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
            }
            // soffice exits with 0 even when it wrote nothing.
            if (!File.Exists(written))
            {
                throw new IOException("LibreOffice wrote no PDF for " + file + ": " + errors);
            }
            if (written != pdfPath)
            {
                File.Move(written, pdfPath);
            }
        }

        // The LibreOffice windows of one application object, each on a profile of its own.
        public class Windows
        {
            private readonly List<Process> _open = new List<Process>();

            // Shows the file; onClose runs when that LibreOffice quits.
            public Process Show(string file, string options, Action onClose)
            {
                string profile = Path.Combine(Path.GetTempPath(), "office-stub-view-" + Guid.NewGuid().ToString("N"));
                Process process = Start(profile, $"--nologo --norestore {options} \"{LinuxPath(file)}\"", false);
                lock (_open)
                {
                    _open.Add(process);
                }
                process.EnableRaisingEvents = true;
                process.Exited += (sender, e) =>
                {
                    lock (_open)
                    {
                        _open.Remove(process);
                    }
                    onClose();
                    Directory.Delete(profile, true);
                };
                return process;
            }

            public void QuitAll()
            {
                lock (_open)
                {
                    _open.ForEach(Quit);
                }
            }
        }

        // Asks a LibreOffice that Show started to quit; its launcher hands the signal on.
        public static void Quit(Process process)
        {
            if (process != null && !process.HasExited)
            {
                Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            }
        }

        private static Process Start(string profile, string arguments, bool redirect)
        {
            ProcessStartInfo info = new ProcessStartInfo("soffice", $"\"-env:UserInstallation={new Uri(profile).AbsoluteUri}\" {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = redirect,
                RedirectStandardError = redirect,
            };
            return Process.Start(info);
        }

        // The program builds its paths with backslashes, which only Mono's own file calls map.
        private static string LinuxPath(string path)
        {
            return path.Replace('\\', '/');
        }
    }
}
