/*
 * Stand-in for the Microsoft.Office.Interop.Word assembly (not served by NuGet here; Word does not
 * run on this machine): only the members that talnoNor calls, with the interop's names and shapes.
 * LibreOffice does the work through Soffice.
 */
using System.Diagnostics;

namespace Microsoft.Office.Interop.Word
{
    public enum WdExportFormat
    {
        wdExportFormatPDF = 17
    }

    public enum WdSaveOptions
    {
        wdDoNotSaveChanges = 0
    }

    public delegate void ApplicationEvents4_DocumentBeforeCloseEventHandler(Document Doc, ref bool Cancel);

    public class Application
    {
        internal readonly Interop.Soffice.Windows Windows = new Interop.Soffice.Windows();

        public bool Visible { get; set; }

        public Documents Documents { get; }

        public event ApplicationEvents4_DocumentBeforeCloseEventHandler DocumentBeforeClose;

        public Application()
        {
            Documents = new Documents(this);
        }

        public void Quit()
        {
            Windows.QuitAll();
        }

        internal void RaiseDocumentBeforeClose(Document document)
        {
            bool cancel = false;
            DocumentBeforeClose?.Invoke(document, ref cancel);
        }
    }

    public class Documents
    {
        private readonly Application _application;

        internal Documents(Application application)
        {
            _application = application;
        }

        // A visible application shows the document in a LibreOffice window.
        public Document Open(object FileName, object ReadOnly = null)
        {
            Document document = new Document((string)FileName);
            if (_application.Visible)
            {
                document.Window = _application.Windows.Show(document.FullName, true.Equals(ReadOnly) ? "--view" : "", () => _application.RaiseDocumentBeforeClose(document));
            }
            return document;
        }
    }

    public class Document
    {
        internal Process Window;

        public string FullName { get; }

        internal Document(string fullName)
        {
            FullName = fullName;
        }

        public void ExportAsFixedFormat(string OutputFileName, WdExportFormat ExportFormat)
        {
            Interop.Soffice.ExportPdf(FullName, OutputFileName);
        }

        // Nothing is saved here: the file holds what the user saved in LibreOffice.
        public void Close(object SaveChanges = null)
        {
            Interop.Soffice.Quit(Window);
        }
    }
}
