/*
 * Turns each raw WebSocket message into a MessageRequest and lets the injected filter intercept
 * it. For document actions it then builds a WordDocument or ExcelDocument from the file name and
 * dispatches on the action to open, write, read, export or inspect it. Replies go back on the same
 * socket only while it is still available. Documents opened for editing stay in _docs until their
 * OnClose callback removes them. Large files can be read in fixed-size chunks: getNumChunk counts
 * them first, then ReadDoc is called with a start chunk and a count.
 */
using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Timers;

namespace talnoNor
{
    public class PluginHandler
    {
        /// <summary>
        /// Runs before any dispatch. When the filter sets request.Canceled, it has already answered
        /// and HandleMessage stops.
        /// </summary>
        Action<IWebSocketConnection, MessageRequest> RequestFilter;

        /// <summary>
        /// Keeps a reference to each document opened through OpenDocument until its OnClose
        /// callback removes it.
        /// </summary>
        private readonly List<OfficeDocument> _docs = new List<OfficeDocument>();

        public PluginHandler(Action<IWebSocketConnection, MessageRequest> _filter)
        {
            RequestFilter = _filter;
        }

        public void HandleMessage(string rawMessage, IWebSocketConnection socket)
        {
            if (rawMessage.Length > 200)
            {
                Logger.Log($"messages: {rawMessage.Substring(0,200)}"); //chỉ log 200 ký tự trong đầu
            }
            else Logger.Log($"messages: {rawMessage}");

            // If parsing the raw message fails, the outer catch only logs, because there is no
            // request to answer. Failures after parsing reach the inner catch and are reported to
            // the client with code Unknown and the exception message.
            try {

                MessageRequest request = new MessageRequest(rawMessage);

                try
                {
                    RequestFilter?.Invoke(socket, request);
                    if (request.Canceled) return;

                    OfficeDocument doc = null;

                    // These three actions work on the config file or the installer, not a
                    // document, so doc stays null for them. Every other action, including
                    // SendChunkCount, must name a supported file.
                    if (request.Action != PluginAction.ChangeDefaultUse && 
                        request.Action != PluginAction.UseDefault && 
                        request.Action != PluginAction.UnInstall)
                    {
                        if (string.IsNullOrEmpty(request.FileId) && string.IsNullOrEmpty(request.FileName))
                        {
                            SendMessageError(socket, request, ResponseErrorCode.MissingParams, "fileId or fileName is missing");
                            return;
                        }

                        if (FileIsDocx(request.FileName))
                        {
                            doc = new WordDocument(request.FileId, request.FileName);
                        }
                        else if (FileIsXls(request.FileName))
                        {
                            doc = new ExcelDocument(request.FileId, request.FileName);
                        }
                        else
                        {
                            // Any name that matches neither pattern, such as a .pdf file, is
                            // refused with FileNotSupport and the file name.
                            SendMessageError(socket, request, ResponseErrorCode.FileNotSupport, request.FileName);
                            return;
                        }
                    }


                    if (request.Action == PluginAction.OpenDoc)
                    {
                        OpenDocument(request, socket, doc);
                    }
                    else if (request.Action == PluginAction.WriteDoc)
                    {
                        WriteDocument(request, socket, doc);
                    }
                    else if (request.Action == PluginAction.ReadDoc)
                    {
                        // A ChunkSize of 0 sends the whole document as one base64 string.
                        // Otherwise only the slice chosen by ChunkStart and NumChunk is sent, as
                        // computed in CutFile.
                        if (request.ChunkSize == 0)
                            SendMessage(socket, request, doc.ToBase64());
                        else SendFile(socket, request, doc);

                    }
                    else if (request.Action == PluginAction.DocInfo)
                    {
                        // When the document already exists, its temp folder is deleted before
                        // GetInfo is called, so the reply is built after that removal.
                        if (doc.Exist())
                        {
                            deleteDirectory(doc.FileId, doc.FileName);
                        }
                        SendMessage(socket, request, doc.GetInfo());
                    }

                    else if (request.Action == PluginAction.ReadPdf)
                    {
                        // The PDF content is read and sent first; only after that is the
                        // document's temp folder removed.
                        SendMessage(socket, request, doc.ReadPdfContent());

                        deleteDirectory(doc.FileId, doc.FileName);

                    }
                    else if (request.Action == PluginAction.ExportPdf || request.Action == PluginAction.Export_Pdf_Sign)
                    {
                        ExportDocument(request, socket, doc);
                    }
                    else if (request.Action == PluginAction.UnInstall)
                    {
                        unInstall();
                    }
                    else if (request.Action == PluginAction.UseDefault)
                    {
                        // The config lives in the user's roaming application data folder under
                        // TalnoNor. This is the same file that ChangeStatusUsePlugin toggles.
                        string configFileName = "config.txt";
                        string configDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalnoNor");
                        string configPath = Path.Combine(configDirectory, configFileName);

                        // Kiểm tra xem tệp có tồn tại không
                        if (File.Exists(configPath))
                        {
                            // Đọc nội dung của tệp config.txt và lấy giá trị tương ứng
                            bool configUseDefault = File.ReadAllLines(configPath)[0].Split('=')[1] == "true";

                            // Gửi thông điệp phản hồi đến client với giá trị config
                            if (socket.IsAvailable)
                            {
                                socket.Send(new MessageResponse(request, configUseDefault).ToString());
                            }
                        }
                        else
                        {
                            // Tệp không tồn tại, gửi thông điệp phản hồi với giá trị false
                            if (socket.IsAvailable)
                            {
                                socket.Send(new MessageResponse(request, false).ToString());
                            }
                        }
                    }
                    else if (request.Action == PluginAction.ChangeDefaultUse)
                    {
                        ChangeStatusUsePlugin(socket, request);
                    }
                    else if (request.Action == PluginAction.SendChunkCount)
                    {
                        int chunkCount = getNumChunk(request);
                        SendChunkCount(socket, request, chunkCount);
                    }
                    else
                    {
                        SendMessageError(socket, request, ResponseErrorCode.Unknown, "ACTION_UNKOWN");
                    }

                }
                catch (Exception ex)
                {
                    SendMessageError(socket, request, ResponseErrorCode.Unknown, ex.Message);
                    Logger.Log($"Handle message error: {ex.StackTrace}");
                }

            }
            catch (Exception ex)
            {
                Logger.Log($"Message unknown error: {ex.StackTrace}");
            }

        }
        /// <summary>
        /// Runs msiexec /x on the fixed product code with /qb, which shows a basic progress UI.
        /// This blocks the message thread until the uninstaller exits; failures are only logged.
        /// </summary>
        private void unInstall()
        {
            try
            {
                string uninstallArguments = "/x{F1BAFA2F-50B9-4AEB-A6A0-2440113567F0} /qb";

                Process uninstallProcess = new Process();
                uninstallProcess.StartInfo.FileName = "msiexec";
                uninstallProcess.StartInfo.Arguments = uninstallArguments;

                uninstallProcess.Start();
                uninstallProcess.WaitForExit();
                uninstallProcess.Dispose();

            } catch (Exception ex)
            {
                Logger.Log("Delete ERR" + ex);
            }
        }


        /// <summary>
        /// Counts chunks by ceiling division of the stored document's size by request.ChunkSize. A
        /// 2500-byte file with ChunkSize 1000 gives 2 full chunks plus 1 for the 500-byte
        /// remainder, so 3.
        /// </summary>
        public int getNumChunk(MessageRequest request)
        {
            long totalSize = (new FileInfo(Utils.GetDocumentPath(request.FileId, request.FileName))).Length;

            int result = (int)(totalSize / request.ChunkSize);
            if (totalSize % request.ChunkSize != 0)
            {
                result = result + 1;
            }

            return result;
        }

        /// <summary>
        /// Each reply helper here drops the response without error when the socket is no longer
        /// available.
        /// </summary>
        public void SendMessage(IWebSocketConnection socket, MessageRequest request, string data, string message = null)
        {
            if (socket.IsAvailable)
            {
                socket.Send(new MessageResponse(request, data, message).ToString());
            }
        }
        public void SendChunkCount(IWebSocketConnection socket, MessageRequest request, int data)
        {
            if (socket.IsAvailable)
            {
                Logger.Log($"data{data}");
                socket.Send(new MessageResponse(request, data).ToString());
            }
        }

        /// <summary>
        /// Toggles the first line of config.txt between status=true and status=false and replies
        /// with the new value. A missing file is first created with status=false, so the first
        /// toggle yields true. Any value other than false becomes false, and later lines are
        /// written back unchanged.
        /// </summary>
        private void ChangeStatusUsePlugin(IWebSocketConnection socket, MessageRequest request)
        {
            string configDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalnoNor");
            string configFileName = Path.Combine(configDirectory, "config.txt");

            // Kiểm tra xem thư mục có tồn tại không
            if (!Directory.Exists(configDirectory))
            {
                Directory.CreateDirectory(configDirectory);
            }

            if (!File.Exists(configFileName))
            {
                using (StreamWriter sw = new StreamWriter(configFileName))
                {
                    sw.WriteLine("status=false");
                }
            }

            string[] lines = File.ReadAllLines(configFileName);
            string status = lines[0].Split('=')[1];

            // Đổi status
            status = (status == "false") ? "true" : "false";
            lines[0] = "status=" + status;

            // Ghi lại nội dung vào tệp
            using (StreamWriter sw = new StreamWriter(configFileName, false))
            {
                foreach (string line in lines)
                {
                    sw.WriteLine(line);
                }
            }

            // Trả về response
            SendMessage(socket, request, status);
        }

        /// <summary>
        /// Reads numberChunkCut chunks starting at the 1-based chunk numChunkStartCut. Example:
        /// chunk 3 of size 1000 starts at offset 2000. In a 4500-byte file 2500 bytes remain, so
        /// asking for 2 chunks returns min(2000, 2500) = 2000 bytes, and asking for 3 returns the
        /// last 2500.
        /// </summary>
        public byte[] CutFile(string filePath, int numChunkStartCut, int numberChunkCut, long chunkSize)
        {
            long startOffset = (numChunkStartCut - 1) * chunkSize;

            FileInfo fileInfo = new FileInfo(filePath);
            long totalFileSize = fileInfo.Length - startOffset;

            long bytesToFill = Math.Min(chunkSize * numberChunkCut, totalFileSize);

            byte[] result = new byte[bytesToFill];
            using (FileStream cutStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                cutStream.Seek(startOffset, SeekOrigin.Begin);

                cutStream.Read(result, 0, (int)bytesToFill);
            }
            return result;
        }

        /// <summary>
        /// Reads the slice from the document's temp path before checking the socket, then sends it
        /// base64-encoded.
        /// </summary>
        public void SendFile(IWebSocketConnection socket, MessageRequest request, OfficeDocument data, string message = null)
        {
            string filePath = Utils.GetDocumentPath(data.FileId, data.FileName);

            byte[] result = CutFile(filePath, request.ChunkStart, request.NumChunk, request.ChunkSize);

            if (socket.IsAvailable)
            {
                socket.Send(new MessageResponse(request, Convert.ToBase64String(result), message).ToString());
            }
        }

        /// <summary>
        /// Builds the response from the request, a ResponseErrorCode value and a detail string.
        /// </summary>
        public void SendMessageError(IWebSocketConnection socket, MessageRequest request, int code, string data)
        {
            if (socket.IsAvailable)
            {
                socket.Send(new MessageResponse(request, code, data).ToString());
            }
        }

        /// <summary>
        /// Opens the document read-only when the request has IsNotExportPDF set. A missing file is
        /// answered with NotFound and its path.
        /// </summary>
        private void OpenDocument(MessageRequest message, IWebSocketConnection socket, OfficeDocument document)
        {
            bool readOnly = false;
            if (message.IsNotExportPDF)
            {
                readOnly = true;
            }

            if (!document.Exist())
            {
                SendMessageError(socket, message, ResponseErrorCode.NotFound, document.DocPath);
                return;
            }

            // OnClose is assigned before Open, so the callback is already in place when the
            // document opens.
            document.OnClose = () =>
            {
                SendMessageAfterDocClosed(message, socket, document);
                _docs.Remove(document);
            };

            document.Open(readOnly);
            _docs.Add(document);

            // DocOpened is sent as soon as Open returns; DocClosed follows later from the OnClose
            // callback.
            SendMessage(socket, message, MessageResponse.DocOpened);
        }

        /// <summary>
        /// Waits for the document to stop reporting Opening before sending DocClosed with its info.
        /// While it is still open, a 100 ms timer calls this method again. Once the counter reaches
        /// 20, after roughly two seconds, it sends anyway. The timer is disposed on the call that
        /// sends.
        /// </summary>
        private void SendMessageAfterDocClosed(MessageRequest message, IWebSocketConnection socket, OfficeDocument document, Timer timer = null, int cycle = 0)
        {
            if (!document.Opening() || ++cycle >= 20)
            {
                SendMessage(socket, message, MessageResponse.DocClosed, document.GetInfo());

                if (timer != null)
                {
                    timer.Dispose();
                }
                return;
            }

            if (timer == null)
            {
                timer = new Timer(100);
                timer.Elapsed += (sender, e) =>
                {
                    SendMessageAfterDocClosed(message, socket, document, timer, cycle++);
                };
                timer.Start();
            }
        }

        /// <summary>
        /// Writes the FileContent into the document and replies with its path. Empty content is
        /// refused with MissingParams.
        /// </summary>
        private void WriteDocument(MessageRequest message, IWebSocketConnection socket, OfficeDocument document)
        {
            if (!string.IsNullOrEmpty(message.FileContent))
            {
                document.WriteContent(message.FileContent);
                SendMessage(socket, message, document.DocPath);
            }
            else
            {
                SendMessageError(socket, message, ResponseErrorCode.MissingParams, "fileContent is missing");
            }
        }

        /// <summary>
        /// Replies with whatever ExportPdfContent returns for the given content. Empty content is
        /// refused with MissingParams.
        /// </summary>
        private void ExportDocument(MessageRequest message, IWebSocketConnection socket, OfficeDocument document)
        {
            if (!string.IsNullOrEmpty(message.FileContent))
            {
                SendMessage(socket, message, document.ExportPdfContent(message.FileContent));
            }
            else
            {
                SendMessageError(socket, message, ResponseErrorCode.MissingParams, "fileContent is missing");
            }
        }

        /// <summary>
        /// Removes the folder holding the document, which in Utils is the per-fileId folder in
        /// TempPath, along with everything in it. Only IOException is caught here. A fileId that
        /// escapes TempPath makes GetDocumentPath throw ArgumentException to the caller.
        /// </summary>
        public void deleteDirectory(string fileID, string fileName)
        {
            Logger.Log("deleteDirectory");
            string directoryPath = Path.GetDirectoryName(Utils.GetDocumentPath(fileID, fileName));

            try
            {
                // Kiểm tra thư mục có tồn tại hay không
                if (Directory.Exists(directoryPath))
                {
                    Logger.Log("deleteDirectory success");
                    // Xóa thư mục và tất cả nội dung bên trong
                    Directory.Delete(directoryPath,true);
                    GC.Collect();
                }
            }
            catch (IOException ex)
            {
                
                Console.WriteLine("Lỗi xóa thư mục: " + ex.Message);
            }
        }

        /// <summary>
        /// Matches when the lowercased name ends in one of these extensions; no dot is required
        /// before it.
        /// </summary>
        private bool FileIsDocx(string FileName)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(FileName.ToLower(), @"(doc|dot|docx|dotx|docm|dotm|rtf|wpd)$");
        }

        /// <summary>
        /// CSV files are handled as Excel documents.
        /// </summary>
        private bool FileIsXls(string FileName)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(FileName.ToLower(), @"(xls|xlsx|xlsm|xlsb|xlt|xltx|xltm|csv)$");
        }

    }
}
