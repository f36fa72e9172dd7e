/*
 * Tests that drive the running program end to end: a Client sends JSON actions, the program opens
 * WinForms windows, and the tests read those windows back through reflection. The usual path is to
 * open the signer with a one-page PDF and a PNG signature, wait until the form shows, act on it on
 * its own thread through Invoke, then read the reply from the client. All tests share one
 * ProgramFixture, so each must leave the program's form fields as it found them.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using solriVikPluginRunner;
using Xunit;

namespace talnoNor.Tests
{
    /// <summary>
    /// Every class in the xUnit "program" collection shares one fixture instance, and those classes
    /// run one after another, never in parallel.
    /// </summary>
    [Collection("program")]
    public class SignerTests
    {
        // One 200 x 100 point page; pdfium rebuilds the missing cross-reference table.
        private static readonly string Pdf = Convert.ToBase64String(Encoding.ASCII.GetBytes(
            "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n" +
            "2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n" +
            "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 100]>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n"));

        private readonly ProgramFixture _program;

        public SignerTests(ProgramFixture program)
        {
            _program = program;
        }

        private static string Signature()
        {
            // A blank 60 x 30 image is enough, because the tests only check where the signature
            // lands, not how it looks.
            using (Bitmap image = new Bitmap(60, 30))
            using (MemoryStream png = new MemoryStream())
            {
                image.Save(png, ImageFormat.Png);
                return Convert.ToBase64String(png.ToArray());
            }
        }

        private object Open(string fileName, string fileContent, string signatureContent)
        {
            // The anonymous object's property names become the JSON keys, and the fileId "sign"
            // also names the temp folder checked at the end of the first test.
            return new { action = "PDF_SIGNER_OPEN", fileId = "sign", fileName, fileContent, signatureContent };
        }

        private PdfSignerForm SignerForm()
        {
            // The form is created on the program's UI thread, so reading the field at once could
            // find nothing; Eventually polls until it is visible.
            ProgramFixture.Eventually(() => _program.Field<PdfSignerForm>("_pdfForm")?.Visible == true);
            return _program.Field<PdfSignerForm>("_pdfForm");
        }

        // Mono's message box keeps its text in a field of its own.
        private string DismissMessageBox()
        {
            Form box = null;
            // The lambda assigns box as a side effect, so once Eventually returns true, box holds
            // the found message box.
            Assert.True(ProgramFixture.Eventually(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.GetType().Name == "MessageBoxForm")) != null));
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            // Closing goes through Invoke because the box belongs to the UI thread, not the test
            // thread.
            box.Invoke(new Action(box.Close));
            return text;
        }

        [Fact]
        public void TheUserPlacesAndSignsAndTheBrowserAlertsAndClosesTheForm()
        {
            using (Client client = new Client())
            {
                client.Post(new { action = "CLOSE_LOADING" });
                client.Post(Open("a.pdf", Pdf, Signature()));
                PdfSignerForm form = SignerForm();
                Assert.NotNull(form);

                // While one signer form is open, a second open request is refused with the busy
                // code.
                Assert.Equal(ResponseErrorCode.FormSignPdfBusy, (int)client.Send(Open("b.pdf", Pdf, Signature()))["code"]);

                form.Invoke(new Action(() =>
                {
                    // The signature is moved before the click, so the reply reflects this
                    // position, given in PDF points on page 1.
                    form.Controls.Find("signature", true)[0].Location = new Point(30, 60);
                    ((Button)form.Controls.Find("sign", true)[0]).PerformClick();
                }));
                // The reply's data field holds the placement as a JSON string, so it is parsed a
                // second time.
                JObject signed = JObject.Parse((string)client.Next()["data"]);
                Assert.Equal(JObject.Parse("{'page':1,'x':20.0,'y':20.0,'width':40.0,'height':20.0}"), signed);

                client.Post(new { action = "PDF_SIGNER_ALERT", message = "Đã ký" });
                Assert.Equal("Đã ký", DismissMessageBox());

                client.Post(new { action = "PDF_SIGNER_CLOSE" });
                JObject closed = client.Next();
                Assert.Equal(ResponseErrorCode.FormSignPdfClosed, (int)closed["code"]);
                Assert.True(form.IsDisposed);
                // Closing the form deletes the temp folder named after the fileId, and this may
                // happen a little after the reply.
                Assert.True(ProgramFixture.Eventually(() => !Directory.Exists(Path.Combine(Path.GetTempPath(), "solriVik", "sign"))));
            }
        }

        [Fact]
        public void TheFormShowsAMessageAndClosesWhenTheBrowserLeaves()
        {
            // There is no using block here, because disposing the client by hand is the event
            // under test.
            Client client = new Client();
            client.Post(Open("a.pdf", Pdf, Signature()));
            PdfSignerForm form = SignerForm();
            client.Dispose();
            Assert.NotNull(DismissMessageBox());
            Assert.True(ProgramFixture.Eventually(() => form.IsDisposed));
        }

        [Fact]
        public void SignerOpenRejectsOtherFilesMissingSignaturesAndBrokenPdfs()
        {
            using (Client client = new Client())
            {
                // The three calls show separate rejections: a file that is not a PDF, a null
                // signature, and content that cannot be parsed as a PDF.
                Assert.Equal(ResponseErrorCode.FileNotSupport, (int)client.Send(Open("a.docx", Pdf, Signature()))["code"]);
                Assert.Equal(ResponseErrorCode.MissingParams, (int)client.Send(Open("a.pdf", Pdf, null))["code"]);
                Assert.Equal(ResponseErrorCode.FormSignPdfOpenFail, (int)client.Send(Open("a.pdf", Client.Base64("not a pdf"), Signature()))["code"]);
            }
        }

        [Fact]
        public void ExportPdfSignShowsTheSplashUntilCloseLoading()
        {
            using (Client client = new Client())
            {
                JObject export = client.Send(new { action = "EXPORT_PDF_SIGN", fileId = "splash", fileName = "a.rtf", fileContent = Client.Base64("{\\rtf1 Sign me\\par}") });
                // The export reply must decode to bytes that begin with the PDF header.
                Assert.StartsWith("%PDF", Encoding.ASCII.GetString(Convert.FromBase64String((string)export["data"]), 0, 4));
                PdfSignerForm splash = _program.Field<PdfSignerForm>("_frmSplash");
                Assert.True(splash.Visible);

                client.Post(new { action = "CLOSE_LOADING" });
                Assert.True(ProgramFixture.Eventually(() => splash.IsDisposed));
                // The program keeps its closed splash; the other tests expect none, as at its start.
                typeof(MyApplicationContext).GetField("_frmSplash", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(_program.Context, null);
            }
        }
    }
}
