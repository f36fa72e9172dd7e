/*
 * Stand-in for the Microsoft.Office.Interop.Word assembly (not served by NuGet here; Word does not
 * run on this machine): only the members that talnoNor calls, with the interop's names and shapes.
 * LibreOffice does the work through Soffice.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Microsoft.Office.Interop.Word
{
    public enum WdExportFormat
    {
        wdExportFormatPDF = 17,
        wdExportFormatXPS = 18
    }

    public enum WdSaveOptions
    {
        wdDoNotSaveChanges = 0,
        wdPromptToSaveChanges = -2,
        wdSaveChanges = -1
    }

    public delegate void ApplicationEvents4_DocumentBeforeCloseEventHandler(Document Doc, ref bool Cancel);

    public class Application
    {
        public bool Visible { get; set; }

        public Documents Documents { get; }

        public event ApplicationEvents4_DocumentBeforeCloseEventHandler DocumentBeforeClose;

        public Application()
        {
            Documents = new Documents(this);
        }

        public void Quit()
        {
            foreach (Document document in Documents.Opened.ToArray())
            {
                document.Close();
            }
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

        internal readonly List<Document> Opened = new List<Document>();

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
                Opened.Add(document);
                document.Window = Interop.Soffice.Show(document.FullName, true.Equals(ReadOnly) ? "--view" : "", () =>
                {
                    Opened.Remove(document);
                    _application.RaiseDocumentBeforeClose(document);
                });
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
