/*
 * Parses one incoming JSON message into read-only fields and keeps the raw object for ad-hoc
 * lookups. Absent or unparsable numeric and boolean fields fall back to 0 and false. A message
 * that fails to deserialize leaves every field at its default and is only logged.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace talnoNor
{
    public class MessageRequest
    {
        public readonly string Id;
        public readonly string Action;
        public readonly string FileId;
        public readonly long ChunkSize;
        public readonly int ChunkStart;
        public readonly int NumChunk;
        public readonly string FileName;
        public readonly string FileContent;
        public readonly bool IsNotExportPDF;
        /// <summary>
        /// A field initializer runs before the constructor body, so this holds the time the message
        /// was received.
        /// </summary>
        public readonly string Time = DateTime.Now.ToString("o");
        public readonly JObject Data;
        /// <summary>
        /// This is the one mutable flag, so other code can mark the request as canceled after
        /// parsing.
        /// </summary>
        public bool Canceled = false;

        public MessageRequest(string message)
        {
            try
            {
                Data = JsonConvert.DeserializeObject<JObject>(message);
                Id = (string)Data["id"];
                Action = (string)Data["action"];
                FileId = (string)Data["fileId"];
                FileName = (string)Data["fileName"];
                FileContent = (string)Data["fileContent"];
                // Parsing through ToString accepts both JSON numbers and numeric strings. For
                // example, 1024 and "1024" both give 1024, and a JSON true becomes "True", which
                // bool.TryParse accepts.
                long.TryParse(Data["chunkSize"]?.ToString(), out long chunkSize);
                int.TryParse(Data["chunkStart"]?.ToString(), out int chunkStart);
                int.TryParse(Data["numChunk"]?.ToString(), out int numChunk);
                bool.TryParse(Data["isNotExportPDF"]?.ToString(), out bool isNotExportPDF);
                ChunkSize = chunkSize;
                ChunkStart = chunkStart;
                NumChunk = numChunk;
                IsNotExportPDF = isNotExportPDF;
            }
            catch (Exception e)
            {
                Logger.Log("MessageRequest ERR" + e);
            }
        }

        /// <summary>
        /// An absent key gives a null token, and casting that to string yields null.
        /// </summary>
        public string getValue(string key)
        {
            return (string)Data[key];
        }
    }
}
