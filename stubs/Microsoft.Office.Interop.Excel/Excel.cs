/*
 * Stand-in for the Microsoft.Office.Interop.Excel assembly (not served by NuGet here; Excel does not
 * run on this machine): only the members that talnoNor calls, with the interop's names and shapes.
 * LibreOffice does the work through Soffice.
 */
using System.Diagnostics;
using System.IO;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlFixedFormatType
    {
        xlTypePDF = 0
    }

    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);

    public class Application
    {
        internal readonly Interop.Soffice.Windows Windows = new Interop.Soffice.Windows();

        public bool Visible { get; set; }

        public Workbooks Workbooks { get; }

        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;

        public Application()
        {
            Workbooks = new Workbooks(this);
        }

        public void Quit()
        {
            Windows.QuitAll();
        }

        internal void RaiseWorkbookBeforeClose(Workbook workbook)
        {
            bool cancel = false;
            WorkbookBeforeClose?.Invoke(workbook, ref cancel);
        }
    }

    public class Workbooks
    {
        private readonly Application _application;

        internal Workbooks(Application application)
        {
            _application = application;
        }

        // A visible application shows the workbook in a LibreOffice window; a .csv is read as
        // comma-separated UTF-8 text.
        public Workbook Open(string Filename, object ReadOnly = null)
        {
            Workbook workbook = new Workbook(Filename);
            if (_application.Visible)
            {
                string options = true.Equals(ReadOnly) ? "--view" : "";
                if (Path.GetExtension(Filename).ToLower() == ".csv")
                {
                    options += " \"--infilter=Text - txt - csv (StarCalc):44,34,76,1\"";
                }
                workbook.Window = _application.Windows.Show(Filename, options, () => _application.RaiseWorkbookBeforeClose(workbook));
            }
            return workbook;
        }
    }

    public class Workbook
    {
        internal Process Window;

        public string FullName { get; }

        internal Workbook(string fullName)
        {
            FullName = fullName;
        }

        public void ExportAsFixedFormat(XlFixedFormatType Type, object Filename)
        {
            Interop.Soffice.ExportPdf(FullName, (string)Filename);
        }

        // Nothing is saved here: the file holds what the user saved in LibreOffice.
        public void Close(object SaveChanges = null)
        {
            Interop.Soffice.Quit(Window);
        }
    }
}
