using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using WebSocketSharp;
using Xunit;

namespace ObmeTix.Tests
{
    public class PrintJobTests : IDisposable
    {
        // where the CUPS PDF queue writes the jobs of this user
        private static readonly string pdfDir = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");

        private readonly WebSocket client = new WebSocket("ws://127.0.0.1:8877/");
        private readonly BlockingCollection<string> replies = new BlockingCollection<string>();

        public PrintJobTests()
        {
            client.OnMessage += (sender, e) => replies.Add(e.Data);
        }

        public void Dispose()
        {
            ((IDisposable) client).Dispose();
            Ui.CloseAll();
        }

        private static string Job(int version, int width, int height, byte[] image)
        {
            // Each char carries one number: version, code 7, message length 3, the message "job",
            // then width and height each as low byte and high byte. For example, 297 gives 41 and
            // 1. The image follows as Base64.
            return new string(new[] { (char) version, (char) 7, (char) 3 }) + "job"
                + new string(new[] { (char) (width & 255), (char) (width >> 8), (char) (height & 255), (char) (height >> 8) })
                + Convert.ToBase64String(image);
        }

        private static byte[] Png(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var stream = new MemoryStream()) {
                using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.Red);
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        private string Send(string job)
        {
            client.Send(job);
            string reply;
            // Waits at most 30 seconds, so a job that is never answered fails the test and does
            // not hang it.
            Assert.True(replies.TryTake(out reply, 30000));
            return reply;
        }

        private static string[] Pdfs()
        {
            // Sorted by write time, so the files come in the order they were printed. A missing
            // folder gives none.
            return Directory.Exists(pdfDir) ? Directory.GetFiles(pdfDir, "*.pdf").OrderBy(File.GetLastWriteTimeUtc).ToArray() : new string[0];
        }

        // the page size in points (1/72 inch) of a PDF that CUPS wrote
        private static string PageSize(string pdf)
        {
            // If the file has no MediaBox yet, both groups are empty and the result is "x".
            var box = Regex.Match(File.ReadAllText(pdf), @"/MediaBox \[0 0 (\d+) (\d+)\]");
            return box.Groups[1].Value + "x" + box.Groups[2].Value;
        }

        [Fact]
        public void PrintJobsArePreviewedPrintedAtTheirPaperSizeInOrderAndAnswered()
        {
            // NetworkNoticed=true skips the first-start notice. Printer=PDF is read as the
            // selected printer.
            Ui.Dir("[Global]\nNetworkNoticed=true\n[Default]\nPrinter=PDF\n");
            var form = Ui.Start();
            Assert.Equal("PDF", Ui.Call(form, () => Ui.Get<Label>(form, "PrinterLabel").Text));
            var before = Pdfs();
            client.Connect();

            Assert.Equal(PayloadUtil.pack(0, "ok"), Send(Job(1, 80, 50, Png(40, 25))));
            // The preview shows the image at its own pixel size, not at the paper size.
            Assert.Equal(new Size(40, 25), Ui.Call(form, () => Ui.Get<PictureBox>(form, "PreviewPictureBox").BackgroundImage.Size));
            Assert.Equal(PayloadUtil.pack(0, "ok"), Send(Job(1, 210, 40, Png(30, 4))));

            // Files whose MediaBox reads "x" are still being written, so only finished ones are
            // counted.
            Ui.Until(() => Pdfs().Except(before).Count(pdf => PageSize(pdf) != "x") == 2);
            // 80 x 50 mm and 210 x 40 mm, at whole hundredths of an inch
            Assert.Equal(new[] { "226x141", "594x113" }, Pdfs().Except(before).Select(PageSize));
        }

        [Fact]
        public void PreviewOnlyNoPrinterAndBadJobsAreAnswered()
        {
            Ui.Dir("[Global]\nNetworkNoticed=true\n");
            var form = Ui.Start();
            var status = Ui.Call(form, () => Ui.Get<Label>(form, "StatusLabel"));
            client.Connect();

            // Without a printer the job is refused with code -1, and the status label says so.
            Assert.Equal(PayloadUtil.pack(-1, "no printer selected"), Send(Job(1, 80, 50, Png(8, 5))));
            Assert.Equal("没有选择打印机", Ui.Call(form, () => status.Text));
            // A version other than 1 is answered as an error.
            Assert.Equal(PayloadUtil.pack(-1, "error"), Send(Job(2, 80, 50, Png(8, 5))));

            Ui.Call(form, () => Ui.Get<ListBox>(form, "PrinterList").SelectedItem = "PDF");
            // The click runs asynchronously, so the label is read only through Ui.Call.
            Ui.Click(form, "PrinterSetButton");
            Assert.Equal("PDF", Ui.Call(form, () => Ui.Get<Label>(form, "PrinterLabel").Text));
            // what can't be read as an image or printed is answered, and the jobs go on
            Assert.Equal(PayloadUtil.pack(-1, "error"), Send(Job(1, 80, 50, new byte[] { 1, 2, 3 })));
            // A height of 0 is refused, even with a valid image.
            Assert.Equal(PayloadUtil.pack(-1, "error"), Send(Job(1, 80, 0, Png(8, 5))));
            Ui.Call(form, () => Ui.Get<CheckBox>(form, "PreviewOnlyCheckBox").Checked = true);
            var before = Pdfs();
            // With PreviewOnly checked, the job is answered and previewed but not printed.
            Assert.Equal(PayloadUtil.pack(0, "ok"), Send(Job(1, 80, 50, Png(8, 5))));
            Assert.Equal("预览", Ui.Call(form, () => status.Text));
            Assert.Equal(new Size(8, 5), Ui.Call(form, () => Ui.Get<PictureBox>(form, "PreviewPictureBox").BackgroundImage.Size));
            // Gives any PDF that was printed after all three seconds to appear before the list is
            // compared.
            System.Threading.Thread.Sleep(3000);
            Assert.Equal(before, Pdfs());
        }

        [Fact]
        public void PayloadParseAndPackFollowTheVersion1Format()
        {
            var image = Png(2, 2);
            var payload = PayloadUtil.parse(Job(1, 210, 297, image));
            Assert.True(payload.success);
            Assert.Equal(new object[] { 1, 7, "job", 210, 297 }, new object[] { payload.version, payload.code, payload.msg, payload.width, payload.height });
            Assert.Equal(image, payload.image);

            // A message length of 0 gives a null msg, not an empty string. Width and height are
            // both 1 here.
            Assert.Null(PayloadUtil.parse("\u0001\u0000\u0000\u0001\u0000\u0001\u0000" + Convert.ToBase64String(image)).msg);
            Assert.False(PayloadUtil.parse(Job(2, 80, 50, image)).success);
            // pack writes version 1, the code, the message length and then the message.
            Assert.Equal("\u0001\u0000\u0002ok", PayloadUtil.pack(0, "ok"));
        }
    }
}
