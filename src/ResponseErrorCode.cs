/*
 * Numeric codes sent in error replies: 1 to 5 for general request failures, 6 to 8 for the PDF
 * signing form.
 */
namespace talnoNor
{
    class ResponseErrorCode
    {
        public static int Unknown = 1;
        public static int FileOpening = 2;
        public static int NotFound = 3;
        public static int MissingParams = 4;
        public static int FileNotSupport = 5;

        public static int FormSignPdfClosed = 6;
        public static int FormSignPdfOpenFail = 7;
        public static int FormSignPdfBusy = 8;
    }
}
