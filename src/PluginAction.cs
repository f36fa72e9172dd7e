/*
 * Holds the action strings a client puts in a request. PluginHandler.HandleMessage and the request
 * filter in MyApplicationContext compare request.Action against these fields to pick a handler. A
 * value that matches none of them gets an Unknown error.
 */
using System;

namespace talnoNor
{
    class PluginAction
    {
        public static String AppVersion = "APP_VERSION";

        public static String OpenDoc = "OPEN_DOC"; // Start Editor
        public static String WriteDoc = "WRITE_DOC";
        public static String ReadDoc = "READ_DOC"; // Get Content Doc
        public static String DocInfo = "DOC_INFO"; // Get Doc Info
        public static String ReadPdf = "READ_PDF";
        public static String ExportPdf = "EXPORT_PDF";

        public static String PdfSignerOpen = "PDF_SIGNER_OPEN";
        public static String PdfSignerAlert = "PDF_SIGNER_ALERT";
        public static String PdfSignerClose = "PDF_SIGNER_CLOSE";

        /// <summary>
        /// Asks for the number of chunks that ReadDoc would need for the stored document at the
        /// request's chunk size.
        /// </summary>
        public static String SendChunkCount = "SEND_CHUNK_COUNT";

        public static string UseDefault = "USE_DEFAULT";
        public static string ChangeDefaultUse = "CHANGE_DEFAULT_USE";

        public static string UnInstall = "UN_INSTALL";

        public static string WordSignerOpen = "WORD_SIGNER_OPEN";

        public static string Export_Pdf_Sign = "EXPORT_PDF_SIGN";

        public static string CloseLoading = "CLOSE_LOADING";

        public static string DeleteTmpFolder= "DELETE_TMP_FOLDER";
    }
}
