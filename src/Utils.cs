/*
 * Maps a file id and name to paths under a solriVik folder in the system temp directory, laid out
 * as TempPath\fileId\name, and writes base64 content there. Each document path goes through
 * EnsureInside, which throws ArgumentException when the resolved path leaves its base folder.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace talnoNor
{
    class Utils
    {
        /// <summary>
        /// Path.GetTempPath ends with a separator, so this names a folder inside the temp
        /// directory.
        /// </summary>
        public static readonly string TempPath = Path.GetTempPath() + "solriVik";

        public static string GetPdfPath(string fileId, string fileName)
        {
            return DocToPdfPath(GetDocumentPath(fileId, fileName));
        }

        public static string GetDocumentPath(string fileId, string fileName)
        {
            string folder = GetDocumentFolder(fileId);
            return EnsureInside(folder + EncodeFileName(fileName), folder);
        }

        public static string GetDocumentInfoPath(string fileId)
        {
            return GetDocumentFolder(fileId) + "info.json";
        }

        public static string DocToPdfPath(string docPath)
        {
            return Path.ChangeExtension(docPath, ".pdf");
        }

        public static void WriteFile(string path, string base64)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Convert.FromBase64String(base64));
        }

        private static string GetDocumentFolder(string fileId)
        {
            // A fileId such as ..\other resolves outside TempPath and is rejected.
            return EnsureInside(TempPath + "\\" + fileId + "\\", TempPath + "\\");
        }

        private static string EnsureInside(string path, string baseFolder)
        {
            string fullBase = Path.GetFullPath(baseFolder);
            if (!Path.GetFullPath(path).StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Invalid document path: " + path);
            }
            return path;
        }

        /// <summary>
        /// Replaces each invalid file-name character, including path separators, with a space. So
        /// a/b.docx becomes a b.docx and cannot add folders.
        /// </summary>
        private static string EncodeFileName(string fileName)
        {
            return Regex.Replace(fileName, "[" + Regex.Escape(new string(Path.GetInvalidFileNameChars())) + "]", " ");
        }

    }
}
