/*
 * Checks, over the program's websocket, the actions that render or show a document. EXPORT_PDF of
 * an RTF and of a CSV must give a PDF whose first page holds the given text, and READ_PDF must
 * then return the same bytes. OPEN_DOC must show the file in a window; the test quits it with
 * xdotool, and the program must answer on its own with DOC_CLOSED and an unchanged MD5.
 */
using System;
using System.Diagnostics;
using System.IO;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace talnoNor.Tests
{
    /// <summary>
    /// Shares the one ProgramFixture with ServiceTests, and xUnit does not run tests of one
    /// collection in parallel.
    /// </summary>
    [Collection("program")]
    public class OfficeTests
    {
        [Theory]
        [InlineData("a.rtf", "{\\rtf1 Hello Word\\par}", "Hello Word")]
        [InlineData("a.csv", "Hello,Excel\n", "Excel")]
        public void ExportPdfAndReadPdfReturnTheDocumentAsPdf(string fileName, string content, string text)
        {
            using (Client client = new Client())
            {
                JObject export = client.Send(new { action = "EXPORT_PDF", fileId = "export", fileName, fileContent = Client.Base64(content) });
                byte[] pdf = Convert.FromBase64String((string)export["data"]);
                // A scale of 1 is enough, since only the page's text is read.
                using (IDocReader reader = DocLib.Instance.GetDocReader(pdf, new PageDimensions(1)))
                using (IPageReader page = reader.GetPageReader(0))
                {
                    Assert.Contains(text, page.GetText());
                }

                JObject read = client.Send(new { action = "READ_PDF", fileId = "export", fileName });
                Assert.Equal((string)export["data"], (string)read["data"]);
                // The test requires that READ_PDF leaves no folder for fileId "export" under the
                // temp solriVik folder.
                Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "solriVik", "export")));

                // An empty fileContent must be refused with MissingParams.
                JObject empty = client.Send(new { action = "EXPORT_PDF", fileId = "export", fileName, fileContent = "" });
                Assert.Equal(ResponseErrorCode.MissingParams, (int)empty["code"]);
            }
        }

        [Theory]
        [InlineData("edit.rtf", "{\\rtf1 Edit me\\par}", false)]
        [InlineData("view.csv", "View,me\n", true)]
        public void OpenDocShowsTheDocumentAndRepliesWhenTheUserClosesIt(string fileName, string content, bool readOnly)
        {
            using (Client client = new Client())
            {
                // Post, because DELETE_TMP_FOLDER sends no reply; it clears a folder left by an
                // earlier run, so the OPEN_DOC before WRITE_DOC must give NotFound.
                client.Post(new { action = "DELETE_TMP_FOLDER", fileId = "open", fileName });
                Assert.Equal(ResponseErrorCode.NotFound, (int)client.Send(new { action = "OPEN_DOC", fileId = "open", fileName })["code"]);

                client.Send(new { action = "WRITE_DOC", fileId = "open", fileName, fileContent = Client.Base64(content) });
                JObject opened = client.Send(new { action = "OPEN_DOC", fileId = "open", fileName, isNotExportPDF = readOnly });
                Assert.Equal("DOC_OPENED", (string)opened["data"]);

                // Waits for a visible window whose name matches the file name and takes the first
                // window id found.
                string window = Xdotool("search --sync --onlyvisible --name " + fileName).Trim().Split('\n')[0];
                // ctrl+q quits the application, and the program then sends DOC_CLOSED unasked,
                // which Next picks up.
                Xdotool("windowfocus --sync " + window + " key --clearmodifiers ctrl+q");
                JObject closed = client.Next();
                Assert.Equal("DOC_CLOSED", (string)closed["data"]);
                JObject info = JObject.Parse((string)closed["message"]);
                Assert.True((bool)info["exist"]);
                // Nothing was edited, so the file's MD5 must still equal the one recorded when it
                // was written.
                Assert.Equal((string)info["initMd5"], (string)info["md5"]);
            }
        }

        /// <summary>
        /// timeout ends xdotool after 60 seconds, so a window that never appears fails the
        /// exit-code check instead of hanging the test.
        /// </summary>
        private static string Xdotool(string arguments)
        {
            Process process = Process.Start(new ProcessStartInfo("timeout", "60 xdotool " + arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }
    }
}
