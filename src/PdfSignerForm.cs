/*
 * One class for two windows. PdfSignerForm() is the loading splash: it shows itself at once, on a UI
 * thread of its own, until CloseSplash. PdfSignerForm(filePath, signPath) is the signer: it shows the
 * PDF a page at a time with the signature image over it; the user drags the signature into place
 * and presses the sign button, and onSign gets the page (from 1) and the signature's rectangle in PDF
 * points, measured from the page's lower-left corner.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace solriVikPluginRunner
{
    public class PdfSignerForm : Form
    {
        // Pixels per PDF point of the rendered pages.
        private const double PixelsPerPoint = 1.5;

        /// <summary>
        /// Receives the compact JSON that Sign builds; while it is null, pressing the sign button
        /// does nothing.
        /// </summary>
        public Action<string> onSign;

        /// <summary>
        /// Set only by the signer constructor, so it stays null on the splash, and it is freed in
        /// Dispose.
        /// </summary>
        private readonly IDocReader _pdf;
        private readonly PictureBox _page = new PictureBox();
        private readonly PictureBox _signature = new PictureBox();
        private readonly Label _pageLabel = new Label();
        /// <summary>
        /// Zero-based; Sign adds 1 for the page it reports.
        /// </summary>
        private int _pageIndex;
        /// <summary>
        /// Mouse position inside the signature at MouseDown, so a drag keeps that same point under
        /// the cursor.
        /// </summary>
        private Point _dragStart;

        public PdfSignerForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            ShowInTaskbar = false;
            Size = new Size(240, 64);
            Controls.Add(new Label { Text = "Đang tải văn bản...", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
            Controls.Add(new PictureBox { Image = talnoNor.Properties.Resources.spinner, SizeMode = PictureBoxSizeMode.CenterImage, Dock = DockStyle.Left, Width = 64 });

            // Blocks the caller until the form is shown on its own thread, so its handle exists
            // before CloseSplash calls BeginInvoke, which throws on a form without a handle.
            ManualResetEventSlim shown = new ManualResetEventSlim();
            Shown += (sender, e) => shown.Set();
            // Application.Run gives the splash a message loop on this STA thread, which then owns
            // the form; as a background thread it does not keep the process alive.
            Thread thread = new Thread(() => Application.Run(this)) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            shown.Wait();
        }

        public PdfSignerForm(string filePath, string signPath)
        {
            // Both files are read through File, which maps the backslashes of the program's paths.
            _pdf = DocLib.Instance.GetDocReader(File.ReadAllBytes(filePath), new PageDimensions(PixelsPerPoint));
            // The MemoryStream is left open, which Image.FromStream needs for as long as the image
            // is used.
            Image signature = Image.FromStream(new MemoryStream(File.ReadAllBytes(signPath)));
            // Scales the signature down to at most 160 pixels wide and never enlarges it: a
            // 400×200 image gives fit 0.4 and a 160×80 box, while a 100-pixel-wide image keeps fit
            // 1.
            double fit = Math.Min(1.0, 160.0 / signature.Width);

            Text = "Ký số văn bản";
            Size = new Size(980, 800);
            StartPosition = FormStartPosition.CenterScreen;

            _signature.Name = "signature";
            _signature.Image = signature;
            _signature.SizeMode = PictureBoxSizeMode.StretchImage;
            _signature.Size = new Size((int)(signature.Width * fit), (int)(signature.Height * fit));
            _signature.BackColor = Color.Transparent;
            _signature.Cursor = Cursors.SizeAll;
            _signature.MouseDown += (sender, e) => _dragStart = e.Location;
            _signature.MouseMove += (sender, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    MoveSignature(_signature.Left + e.X - _dragStart.X, _signature.Top + e.Y - _dragStart.Y);
                }
            };

            // The box takes the rendered page's size, so _page.Width and _page.Height are page
            // pixels for MoveSignature and Sign.
            _page.SizeMode = PictureBoxSizeMode.AutoSize;
            _page.BackColor = Color.White;
            // As a child of the page box, the signature's Location is in page pixels and scrolls
            // with the page.
            _page.Controls.Add(_signature);
            Panel view = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.Gray };
            view.Controls.Add(_page);

            Button previous = new Button { Text = "< Trang trước", AutoSize = true };
            Button next = new Button { Text = "Trang sau >", AutoSize = true };
            Button sign = new Button { Name = "sign", Text = "Ký số", AutoSize = true };
            previous.Click += (sender, e) => ShowPage(_pageIndex - 1);
            next.Click += (sender, e) => ShowPage(_pageIndex + 1);
            sign.Click += (sender, e) => Sign();
            _pageLabel.AutoSize = true;
            _pageLabel.Padding = new Padding(0, 8, 0, 0);
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38 };
            bar.Controls.AddRange(new Control[] { previous, _pageLabel, next, sign });

            // The Fill view is added before the Top bar because WinForms docks the last-added
            // control first, so the bar takes the top edge and the view fills the rest.
            Controls.Add(view);
            Controls.Add(bar);
            // A PDF with no pages fails the range check in ShowPage, leaving an empty page and no
            // label.
            ShowPage(0);
        }

        /// <summary>
        /// Can be called from any thread: Close is queued onto the splash's own thread, and the
        /// second IsDisposed check covers a form disposed while the call waited; closing ends that
        /// thread's Application.Run.
        /// </summary>
        public void CloseSplash()
        {
            if (!IsDisposed)
            {
                BeginInvoke(new Action(() =>
                {
                    if (!IsDisposed)
                    {
                        Close();
                    }
                }));
            }
        }

        public void ShowMessage(string message)
        {
            MessageBox.Show(this, message, Text);
        }

        /// <summary>
        /// Setting TopMost to true before Activate raises the window above the others, and then the
        /// requested topMost is put back.
        /// </summary>
        public void FocusForm(bool topMost)
        {
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
            TopMost = true;
            Activate();
            TopMost = topMost;
        }

        /// <summary>
        /// An index outside the document is ignored, so the previous button on the first page and
        /// the next button on the last do nothing.
        /// </summary>
        private void ShowPage(int index)
        {
            int count = _pdf.GetPageCount();
            if (index < 0 || index >= count)
            {
                return;
            }
            using (IPageReader reader = _pdf.GetPageReader(index))
            {
                // pdfium gives B-G-R-A bytes, the layout of a 32 bpp ARGB bitmap; the paper is left
                // transparent, and the picture box's white shows through.
                Bitmap page = new Bitmap(reader.GetPageWidth(), reader.GetPageHeight(), PixelFormat.Format32bppArgb);
                // 32 bpp rows are width × 4 bytes with no padding, so pdfium's buffer copies row
                // for row onto Scan0.
                BitmapData bits = page.LockBits(new Rectangle(Point.Empty, page.Size), ImageLockMode.WriteOnly, page.PixelFormat);
                byte[] bgra = reader.GetImage();
                Marshal.Copy(bgra, 0, bits.Scan0, bgra.Length);
                page.UnlockBits(bits);
                // Frees the previous page's bitmap before the new one replaces it.
                _page.Image?.Dispose();
                _page.Image = page;
            }
            _pageIndex = index;
            _pageLabel.Text = $"Trang {index + 1}/{count}";
            // Clamps the signature again, since the new page can be smaller than the last.
            MoveSignature(_signature.Left, _signature.Top);
        }

        // Keeps the signature on the page.
        private void MoveSignature(int x, int y)
        {
            // If the signature is wider or taller than the page, Max(0, …) pins it to the top-left
            // edge. Example: page 900 px wide, signature 160, x = 800 gives 740.
            _signature.Location = new Point(
                Math.Max(0, Math.Min(x, _page.Width - _signature.Width)),
                Math.Max(0, Math.Min(y, _page.Height - _signature.Height)));
        }

        private void Sign()
        {
            // Divides pixels by 1.5 and flips y, because PDF measures from the lower-left corner.
            // Example: page 1263 px high, signature Left 150, Top 1100, 160×60 gives x 100, y
            // (1263 − 1160) / 1.5 = 68.67, width 106.67, height 40.
            JObject rectangle = new JObject
            {
                ["page"] = _pageIndex + 1,
                ["x"] = Math.Round(_signature.Left / PixelsPerPoint, 2),
                ["y"] = Math.Round((_page.Height - _signature.Bottom) / PixelsPerPoint, 2),
                ["width"] = Math.Round(_signature.Width / PixelsPerPoint, 2),
                ["height"] = Math.Round(_signature.Height / PixelsPerPoint, 2)
            };
            onSign?.Invoke(rectangle.ToString(Formatting.None));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _pdf?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
