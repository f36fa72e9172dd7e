/*
 * Checks the program's websocket actions one by one through Client, against the single program
 * that ProgramFixture starts. It covers the version, writing, reading and deleting the temporary
 * copy of a document, the default-use setting, uninstall, and the answers to missing parameters,
 * an unsupported file and an unknown action. Each test opens its own connection, and the tests
 * mostly use separate fileIds. After an action that sends no reply, an APP_VERSION with id "next"
 * is sent; its reply shows the earlier message was handled.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace talnoNor.Tests
{
    [Collection("program")]
    public class ServiceTests
    {
        private readonly ProgramFixture _program;

        public ServiceTests(ProgramFixture program)
        {
            // The shared fixture gives ConfigHome for the settings test.
            _program = program;
        }

        [Fact]
        public void StartServesWithTheProgramCertificateLogsAndRefusesASecondStart()
        {
            using (Client client = new Client())
            {
                // The test expects the program to log each request to a daily file under
                // temp/solriVik/Logs, named from today's date.
                client.Send(new { id = "log", action = "APP_VERSION" });
            }
            string log = Path.Combine(Path.GetTempPath(), "solriVik", "Logs", "log_" + DateTime.Now.ToString("yyyy_MM_dd") + ".txt");
            Assert.Contains("APP_VERSION", File.ReadAllText(log));

            // While the fixture's instance holds the port, a second start of the program must exit
            // by itself within 30 seconds.
            Process second = Process.Start(new ProcessStartInfo("mono", typeof(PluginHandler).Assembly.Location) { UseShellExecute = false });
            Assert.True(second.WaitForExit(30000), "a second start keeps running");
        }

        [Fact]
        public void AppVersionIsEight()
        {
            using (Client client = new Client())
            {
                JObject reply = client.Send(new { id = "1", action = "APP_VERSION" });
                // The reply carries back the id of the request.
                Assert.Equal("1", (string)reply["id"]);
                Assert.True((bool)reply["success"]);
                Assert.Equal("8", (string)reply["data"]);
            }
        }

        [Fact]
        public void WriteDocWritesTheFileAndItsInitMd5()
        {
            string content = Client.Base64("{\\rtf1 write\\par}");
            using (Client client = new Client())
            {
                JObject reply = client.Send(new { action = "WRITE_DOC", fileId = "write", fileName = "a.rtf", fileContent = content });
                string path = (string)reply["data"];
                Assert.Equal("{\\rtf1 write\\par}", File.ReadAllText(path));
                // The expected initMd5 is the MD5 of the Base64 text as sent, not of the decoded
                // file.
                string md5 = BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(content))).Replace("-", "").ToLower();
                // data is the path of the written file, and info.json is read from the same
                // folder.
                Assert.Equal(md5, (string)JObject.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(path), "info.json")))["initMd5"]);
            }
        }

        [Fact]
        public void WriteDocRejectsMissingContentMissingNamesAndOtherFiles()
        {
            using (Client client = new Client())
            {
                JObject noContent = client.Send(new { action = "WRITE_DOC", fileId = "write", fileName = "a.docx", fileContent = "" });
                // No fileId or fileName gives MissingParams even when content is given, and a .txt
                // name gives FileNotSupport.
                JObject noNames = client.Send(new { action = "WRITE_DOC", fileContent = "YQ==" });
                JObject text = client.Send(new { action = "WRITE_DOC", fileId = "write", fileName = "a.txt", fileContent = "YQ==" });
                Assert.False((bool)noContent["success"]);
                Assert.Equal(ResponseErrorCode.MissingParams, (int)noContent["code"]);
                Assert.Equal(ResponseErrorCode.MissingParams, (int)noNames["code"]);
                Assert.Equal(ResponseErrorCode.FileNotSupport, (int)text["code"]);
            }
        }

        [Fact]
        public void ReadDocAndSendChunkCountServeTheFileByChunks()
        {
            using (Client client = new Client())
            {
                client.Send(new { action = "WRITE_DOC", fileId = "read", fileName = "a.csv", fileContent = Client.Base64("0123456789") });
                JObject whole = client.Send(new { action = "READ_DOC", fileId = "read", fileName = "a.csv" });
                // With chunkSize 4 the bytes split as "0123", "4567", "89"; chunkStart 2 counts
                // from 1, so two chunks from the second give "456789", and the count is ceil(10 /
                // 4) = 3.
                JObject chunks = client.Send(new { action = "READ_DOC", fileId = "read", fileName = "a.csv", chunkSize = 4, chunkStart = 2, numChunk = 2 });
                JObject count = client.Send(new { action = "SEND_CHUNK_COUNT", fileId = "read", fileName = "a.csv", chunkSize = 4 });
                Assert.Equal(Client.Base64("0123456789"), (string)whole["data"]);
                Assert.Equal(Client.Base64("456789"), (string)chunks["data"]);
                Assert.Equal(3, (int)count["chunk"]);
            }
        }

        [Fact]
        public void DocInfoDeletesAnExistingDocumentsFolderFirst()
        {
            using (Client client = new Client())
            {
                // "YQ==" is the Base64 of one byte of text.
                string path = (string)client.Send(new { action = "WRITE_DOC", fileId = "info", fileName = "a.rtf", fileContent = "YQ==" })["data"];
                JObject reply = client.Send(new { action = "DOC_INFO", fileId = "info", fileName = "a.rtf" });
                // The reply holds an empty initMd5, and the folder WRITE_DOC made must be gone, so
                // DOC_INFO deletes that folder rather than answering from its info.json.
                Assert.Equal("{\"initMd5\":\"\"}", (string)reply["data"]);
                Assert.False(Directory.Exists(Path.GetDirectoryName(path)));
            }
        }

        [Fact]
        public void DeleteTmpFolderRemovesTheFolderWithoutReply()
        {
            using (Client client = new Client())
            {
                string path = (string)client.Send(new { action = "WRITE_DOC", fileId = "delete", fileName = "a.rtf", fileContent = "YQ==" })["data"];
                client.Post(new { action = "DELETE_TMP_FOLDER", fileId = "delete", fileName = "a.rtf" });
                // The reply to "next" can only show the delete was done if the program handles one
                // connection's messages in order, which the test relies on.
                Assert.Equal("next", (string)client.Send(new { id = "next", action = "APP_VERSION" })["id"]);
                Assert.False(Directory.Exists(Path.GetDirectoryName(path)));
            }
        }

        [Fact]
        public void ChangeDefaultUseTogglesTheSettingThatUseDefaultReads()
        {
            string config = Path.Combine(_program.ConfigHome, "TalnoNor", "config.txt");
            // Deleting the file makes the setting start as false.
            File.Delete(config);
            using (Client client = new Client())
            {
                Assert.False((bool)client.Send(new { action = "USE_DEFAULT" })["useDefault"]);
                Assert.Equal("true", (string)client.Send(new { action = "CHANGE_DEFAULT_USE" })["data"]);
                // The setting is stored as the first line of config.txt.
                Assert.Equal("status=true", File.ReadAllLines(config)[0]);
                Assert.True((bool)client.Send(new { action = "USE_DEFAULT" })["useDefault"]);
                // Toggles back, so the file ends with the setting off.
                Assert.Equal("false", (string)client.Send(new { action = "CHANGE_DEFAULT_USE" })["data"]);
            }
        }

        [Fact]
        public void UnInstallRunsWindowsInstallerWithoutReply()
        {
            string bin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "talnoNor-tests-bin")).FullName;
            string record = Path.Combine(bin, "args");
            File.Delete(record);
            // A fake msiexec script writes its arguments to a file; echo adds the newline that the
            // expected text ends with.
            File.WriteAllText(Path.Combine(bin, "msiexec"), "#!/bin/sh\necho \"$*\" > " + record + "\n");
            Process.Start("chmod", "+x " + bin + "/msiexec").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // Putting the fake folder first on PATH makes it found before any real msiexec;
            // finally puts PATH back even when the test fails.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                using (Client client = new Client())
                {
                    client.Post(new { action = "UN_INSTALL" });
                    Assert.Equal("next", (string)client.Send(new { id = "next", action = "APP_VERSION" })["id"]);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
            // msiexec must be called with /x, the product code, and /qb.
            Assert.Equal("/x{F1BAFA2F-50B9-4AEB-A6A0-2440113567F0} /qb\n", File.ReadAllText(record));
        }

        [Fact]
        public void AnUnknownActionGivesCodeOne()
        {
            using (Client client = new Client())
            {
                // WORD_SIGNER_OPEN is not an action this program knows, so it must get code
                // Unknown.
                JObject reply = client.Send(new { action = "WORD_SIGNER_OPEN", fileId = "x", fileName = "a.docx" });
                Assert.Equal(ResponseErrorCode.Unknown, (int)reply["code"]);
                // The data is the exact string ACTION_UNKOWN.
                Assert.Equal("ACTION_UNKOWN", (string)reply["data"]);
            }
        }
    }
}
