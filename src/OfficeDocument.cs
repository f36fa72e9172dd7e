/*
 * Abstract base for an office file kept on local disk. Subclasses supply Init, Open, Close and
 * ExportPdf, and the base handles content, PDF reading and change tracking. WriteContent must run
 * first, because it creates the file and records the MD5 of the content's base64 text. GetInfo
 * later compares that stored hash with a fresh one. ExportPdfContent chains write, init, export
 * and read, and always closes the document afterwards.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace talnoNor
{
    public abstract class OfficeDocument
    {
        public readonly string FileId;
        public readonly string FileName;
        public readonly string DocPath;
        public readonly string PdfPath;
        public readonly string InfoPath;

        public bool DocIsChanged
        {
            get;
            set;
        }

        public Action OnClose
        {
            get;
            set;
        }

        public Action OnSave
        {
            get;
            set;
        }

        protected OfficeDocument(string fileId, string fileName)
        {
            // Both names are checked before any path is built from them.
            EnsureSingleSegment(fileId, nameof(fileId));
            EnsureSingleSegment(fileName, nameof(fileName));
            this.FileId = fileId;
            this.FileName = fileName;
            this.DocPath = Utils.GetDocumentPath(fileId, fileName);
            this.PdfPath = Utils.DocToPdfPath(this.DocPath);
            this.InfoPath = Utils.GetDocumentInfoPath(fileId);
        }

        private static void EnsureSingleSegment(string value, string paramName)
        {
            // This rejects anything that is not a single path segment. For example,
            // Path.GetFileName("a\\b.docx") returns "b.docx", which differs from the input, so it
            // throws. "." and ".." pass that comparison, so they are rejected explicitly.
            if (value != Path.GetFileName(value) || value == "." || value == "..")
            {
                throw new ArgumentException("Invalid name: " + value, paramName);
            }
        }

        public void WriteContent(string base64)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(this.DocPath));
            byte[] content = Convert.FromBase64String(base64);
            File.WriteAllBytes(this.DocPath, content);
            // The hash is taken over the content's base64 text, not the raw bytes, re-encoded the
            // way GetDocMD5 encodes the file, so whitespace in the received text does not count.
            this.WriteInitDocMd5(Convert.ToBase64String(content));
        }

        public bool Exist()
        {
            return File.Exists(this.DocPath);
        }

        private void DeleteDirectory(string directoryPath)
        {
            if (Directory.Exists(directoryPath))
            {
                Directory.Delete(directoryPath, true);
            }
        }

        public bool Opening()
        {
            if (!Exist())
            {
                return false;
            }
            try
            {
                // File.Open with these arguments asks for read-write access with no sharing. If
                // another process holds the file, this throws and counts as opening, and so does
                // any other failure to open. A missing file already returned false above.
                File.Open(DocPath, FileMode.Open).Close();
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Merges the stored info file with live state: path, existence, lock status and the
        /// current MD5. A failed MD5 read just omits that key. A missing or unparsable info file
        /// yields only an empty initMd5.
        /// </summary>
        public string GetInfo()
        {
            JObject jObject;
            try
            {
                jObject = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(InfoPath));
                jObject["path"] = DocPath;
                jObject["exist"] = Exist();
                jObject["opening"] = Opening();
                try
                {
                    jObject["md5"] = GetDocMD5();
                }
                catch { }
            }
            catch
            {
                jObject = new JObject()
                {
                    ["initMd5"] = ""
                };
            }

            return jObject.ToString(Formatting.None);
        }

        private void WriteInitDocMd5(string base64)
        {
            // Hand-built JSON works here because the value is hex digits only.
            File.WriteAllText(InfoPath, "{\"initMd5\": \"" + GetMd5(base64) + "\"}");
        }

        private string GetMd5(string input)
        {
            try
            {
                // Returns 32 lowercase hex characters, or null if hashing fails.
                HashAlgorithm hashAlgorithm = (HashAlgorithm)CryptoConfig.CreateFromName("MD5");
                byte[] hash = hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(input));
                StringBuilder stringBuilder = new StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    stringBuilder.Append(hash[i].ToString("X2"));
                }
                return stringBuilder.ToString().ToLower();
            }
            catch
            {
                return null;
            }
        }

        private string GetDocMD5()
        {
            // The file bytes are re-encoded to base64 before hashing, matching how initMd5 was
            // computed. Unchanged content therefore gives md5 equal to initMd5.
            return GetMd5(Convert.ToBase64String(File.ReadAllBytes(DocPath)));
        }

        public abstract void Init(bool visible);

        public abstract void Open(bool isNotExportPDF = true);

        public abstract void Close();

        public abstract void ExportPdf();

        public string ExportPdfContent(string base64)
        {
            try
            {
                this.WriteContent(base64);
                // Init(false) presumably means a hidden instance, but the subclass defines what
                // visible does. It must run after WriteContent so the file exists.
                this.Init(false);
                this.ExportPdf();
                return this.ReadPdfContent();
            }
            catch (Exception e)
            {
                Console.WriteLine("Export pdf failed: " + e);
                throw e;
            }
            finally
            {
                // Close runs on success and failure alike, so the document never stays open.
                this.Close();
            }
        }

        public string ReadPdfContent()
        {
            // This reads whatever ExportPdf wrote at PdfPath, so it must be called after an
            // export.
            return Convert.ToBase64String(File.ReadAllBytes(this.PdfPath));
        }

        public string ToBase64()
        {
            return Convert.ToBase64String(File.ReadAllBytes(this.DocPath));
        }
    }
}
