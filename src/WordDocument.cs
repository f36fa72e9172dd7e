/*
 * Drives a Word application for one document. Init or Open starts a new Word.Application and opens
 * the file at DocPath, ExportPdf writes it as a PDF to PdfPath, and Close shuts both down. Open
 * always shows the window and forwards the before-close event to OnClose. ExportPdf needs Init or
 * Open first, or _doc is null.
 */
using Word = Microsoft.Office.Interop.Word;

namespace talnoNor
{
    public class WordDocument : OfficeDocument
    {
        private Word.Application _app;
        private Word.Document _doc;

        public WordDocument(string fileId, string fileName) : base(fileId, fileName)
        {
        }

        public override void Init(bool visible)
        {
            _app = new Word.Application();
            _app.Visible = visible;
            _doc = _app.Documents.Open(DocPath);
        }

        public override void Open(bool readOnly = true)
        {
            _app = new Word.Application();
            _app.Visible = true;
            _app.DocumentBeforeClose += (Word.Document doc, ref bool cancel) => OnClose?.Invoke();
            _doc = _app.Documents.Open(DocPath, ReadOnly: readOnly);
        }

        public override void ExportPdf()
        {
            _doc.ExportAsFixedFormat(PdfPath, Word.WdExportFormat.wdExportFormatPDF);
        }

        public override void Close()
        {
            // Closes without saving; the null checks and resets let Close run before Init or Open,
            // or twice.
            _doc?.Close(Word.WdSaveOptions.wdDoNotSaveChanges);
            _app?.Quit();
            _doc = null;
            _app = null;
        }
    }
}
