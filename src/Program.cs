/*
 * Runs the plugin as a single-instance Windows Forms process with no visible window. A named mutex
 * stops a second copy, and MyApplicationContext keeps the message loop alive. It wires the local
 * secure WebSocket server to PluginHandler and adds a request filter that answers version queries
 * and drives the PDF signing form directly. Those requests are canceled before the handler sees
 * them. Socket callbacks arrive off the UI thread, so form work is routed through a hidden form's
 * Invoke.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using solriVikPluginRunner;


namespace talnoNor
{
    static class Program

    {
        /// <summary>
        /// The mutex is created already owned. A second process cannot acquire it, so its
        /// zero-timeout WaitOne returns false and it exits at once. The static field keeps the
        /// mutex alive for the whole process.
        /// </summary>
        static readonly Mutex singleton = new Mutex(true, "solriVik Plugin Service");
        [STAThread]
        static void Main()
        {
            if (!singleton.WaitOne(TimeSpan.Zero, true))
            {
                Application.Exit();

                return;
            }

            Application.EnableVisualStyles();
            Application.Run(new MyApplicationContext());
        }

    }

    class MyApplicationContext : ApplicationContext
    {
        private Form _mainForm;
        private PdfSignerForm _pdfForm;

        /// <summary>
        /// Sent unchanged in reply to APP_VERSION requests.
        /// </summary>
        private static readonly string AppVersion = "8";

        private PluginSocketServer _socketServer;
        private PluginHandler _pluginHandler;
        /// <summary>
        /// The splash form is created for Export_Pdf_Sign requests. It is closed when signing
        /// opens, when loading ends, or when the signing form is disposed.
        /// </summary>
        private PdfSignerForm _frmSplash;
        /// <summary>
        /// Serializes PDF_SIGNER_OPEN handling so two requests cannot both find _pdfForm empty and
        /// open two forms.
        /// </summary>
        private readonly object _signLock = new object();

        public MyApplicationContext()
        {
            _pluginHandler = new PluginHandler((socket, request) => {
                RequestFilter(socket, request);
            });

            _socketServer = new PluginSocketServer("wss://127.0.0.1:11001", CertUtils.LoadCertificate());
            _socketServer.OnMessage = (message, socket) =>
            {
                _pluginHandler.HandleMessage(message, socket);
            };

            InitMainForm();
        }

        /// <summary>
        /// Showing and then hiding the zero-size form creates its window handle on the UI thread,
        /// which RunOnUiThread needs for Invoke.
        /// </summary>
        void InitMainForm()
        {
            _mainForm = new Form();
            _mainForm.Size = new System.Drawing.Size(0, 0);
            _mainForm.FormBorderStyle = FormBorderStyle.None;
            _mainForm.ShowInTaskbar = false;
            _mainForm.Show();
            _mainForm.Hide();
        }

        /// <summary>
        /// Runs for every message before PluginHandler dispatches it. Setting Canceled marks the
        /// request as fully handled here. Export_Pdf_Sign stays uncanceled when no signing form is
        /// open, so the handler still exports it.
        /// </summary>
        void RequestFilter(Fleck.IWebSocketConnection socket, MessageRequest request)
        {

            if (request.Action == PluginAction.AppVersion)
            {
                request.Canceled = true;
                _pluginHandler.SendMessage(socket, request, AppVersion);
            }
            else if (request.Action == PluginAction.PdfSignerOpen)
            {
                request.Canceled = true;
                _frmSplash?.CloseSplash();
                lock (_signLock)
                {
                    SignPdfSimPKI(socket, request);
                }
            }
            else if (request.Action == PluginAction.Export_Pdf_Sign)
            {
                // Only one signing session runs at a time: a busy reply is sent and the open form
                // is brought forward.
                if (_pdfForm != null)
                {
                    request.Canceled = true;
                    _pluginHandler.SendMessageError(socket, request, ResponseErrorCode.FormSignPdfBusy, "Đang ký số văn bản khác. Vui lòng đợi quá trình ký hoàn tất");
                    RunOnUiThread(() =>
                    {
                        _pdfForm.FocusForm(false);
                    });
                }
                else if (_frmSplash==null)
                {
                    _frmSplash = new PdfSignerForm();
                }
            }
            else if (request.Action == PluginAction.PdfSignerAlert)
            {
                request.Canceled = true;

                if (_pdfForm != null && request.getValue("message")!=null)
                {
                    RunOnUiThread(() => {
                        _pdfForm.ShowMessage(request.getValue("message"));
                    });
                }
            }
            else if (request.Action == PluginAction.PdfSignerClose)
            {
                request.Canceled = true;

                if (_pdfForm != null)
                {
                    RunOnUiThread(() => {
                        _pdfForm.Close();
                    });
                }
            }
            else if (request.Action == PluginAction.CloseLoading)
            { 
                request.Canceled = true;

                _frmSplash?.CloseSplash();
            }
            else if (request.Action == PluginAction.DeleteTmpFolder)
            {
                request.Canceled = true;

                // The folder is removed here and the request canceled, so this action needs a file
                // id and name but not a supported extension.
                _pluginHandler.deleteDirectory(request.FileId, request.FileName);
            }
        }

        /// <summary>
        /// Checks run in this order: busy form, .pdf extension, then signatureContent present. The
        /// PDF and the signature image are written into the same per-fileId temp folder before the
        /// form is created with both paths.
        /// </summary>
        void SignPdfSimPKI(Fleck.IWebSocketConnection socket, MessageRequest request)
        {
            if (_pdfForm != null)
            {
                _pluginHandler.SendMessageError(socket, request, ResponseErrorCode.FormSignPdfBusy, "Đang ký số văn bản khác. Vui lòng đợi quá trình ký hoàn tất");

                RunOnUiThread(() => {
                    _pdfForm.FocusForm(false);
                });
                return;
            }

            if (!request.FileName.ToLower().EndsWith(".pdf"))
            {
                _pluginHandler.SendMessageError(socket, request, ResponseErrorCode.FileNotSupport, "File is not pdf");
                return;
            }

            if (request.getValue("signatureContent") == null)
            {
                _pluginHandler.SendMessageError(socket, request, ResponseErrorCode.MissingParams, "Missing signatureContent");
                return;
            }

            try
            {
                string filePath = Utils.GetDocumentPath(request.FileId, request.FileName);
                string signPath = Utils.GetDocumentPath(request.FileId, "signature.png");

                Utils.WriteFile(filePath, request.FileContent);
                Utils.WriteFile(signPath, request.getValue("signatureContent"));


                _pdfForm = new PdfSignerForm(filePath, signPath);

                // When the form is disposed, this closes the splash, tells the client signing was
                // closed, frees the slot for the next session and deletes the temp folder.
                _pdfForm.Disposed += (sender,e) => {

                    if (_frmSplash != null)
                    {
                        _frmSplash.CloseSplash();
                    }
                    _pluginHandler.SendMessageError(socket, request, ResponseErrorCode.FormSignPdfClosed, "Văn bản ký số đã bị đóng");
                    _pdfForm = null;
                    _pluginHandler.deleteDirectory(request.FileId, request.FileName);
                };

                _pdfForm.onSign = (json) => {
                    Logger.Log($"Sign Pdf: {json}");
                    _pluginHandler.SendMessage(socket, request, json);
                };

                // Replaces the connection's close handler. If the browser disconnects during
                // signing, the form shows a notice and closes, and the temp folder is removed.
                socket.OnClose = () => {

                    if (_pdfForm != null)
                    {
                        RunOnUiThread(() => {

                            _pdfForm.ShowMessage("Mất kết nối với trình duyệt Web. Vui lòng không tắt trình duyệt Web khi thực hiện ký số");
                            _pdfForm.Close();
                            _pluginHandler.deleteDirectory(request.FileId, request.FileName);
                        });
                    }

                };

                RunOnUiThread(() => {
                    _pdfForm.Show();
                });

            }
            catch (Exception e)
            {

                // Any form already created is closed, and the client gets FormSignPdfOpenFail with
                // the exception message.
                if (_pdfForm != null)
                {
                    RunOnUiThread(() => {
                        _pdfForm.Close();
                    });
                }

                Logger.Log($"Open sign pdf failed: {e.Message}");
                Logger.Log(e.StackTrace);

                _pluginHandler.SendMessageError(socket, request, ResponseErrorCode.FormSignPdfOpenFail, e.Message);
            }

        }

        /// <summary>
        /// Runs the action synchronously on the UI thread through the hidden main form, blocking
        /// the calling socket thread until it finishes.
        /// </summary>
        void RunOnUiThread(Action action)
        {
            _mainForm.Invoke(new Action(() =>
            {
                action?.Invoke();
            }));
        }

    }
    
}
