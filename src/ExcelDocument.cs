/*
 * Drives an Excel application for one document. Init or Open starts a new Excel.Application and
 * opens the workbook at DocPath, ExportPdf writes that workbook as a PDF to PdfPath, and Close
 * shuts both down. Open always shows the window and forwards the workbook's before-close event to
 * OnClose. ExportPdf needs Init or Open first, or _workbook is null.
 */
using Excel = Microsoft.Office.Interop.Excel;

namespace talnoNor
{
    public class ExcelDocument : OfficeDocument
    {
        private Excel.Application _app;
        private Excel.Workbook _workbook;

        public ExcelDocument(string fileId, string fileName) : base(fileId, fileName)
        {
        }

        public override void Init(bool visible)
        {
            _app = new Excel.Application();
            _app.Visible = visible;
            _workbook = _app.Workbooks.Open(DocPath);
        }

        public override void Open(bool readOnly = true)
        {
            _app = new Excel.Application();
            _app.Visible = true;
            _app.WorkbookBeforeClose += (Excel.Workbook workbook, ref bool cancel) => OnClose?.Invoke();
            _workbook = _app.Workbooks.Open(DocPath, ReadOnly: readOnly);
        }

        public override void ExportPdf()
        {
            _workbook.ExportAsFixedFormat(Excel.XlFixedFormatType.xlTypePDF, PdfPath);
        }

        public override void Close()
        {
            // Close(false) drops unsaved changes; the null checks and the resets let Close run
            // before Init or Open, or twice.
            _workbook?.Close(false);
            _app?.Quit();
            _workbook = null;
            _app = null;
        }
    }
}
