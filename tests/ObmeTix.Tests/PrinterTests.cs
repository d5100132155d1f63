/*
 * Tests that a chosen printer is shown, saved to config.ini as Printer under Default, and restored
 * when the form is next started in the same working directory. Also tests IniHelper on its own:
 * reading from a missing file, replacing keys in place and keeping unrelated lines.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace ObmeTix.Tests
{
    public class PrinterTests : IDisposable
    {
        public void Dispose()
        {
            Ui.CloseAll();
        }

        [Fact]
        public void SetPrinterShowsItRemembersItAndTheNextStartRestoresIt()
        {
            var dir = Ui.Dir("[Global]\nNetworkNoticed=true\n");
            var form = Ui.Start();
            // "-" shows while no printer is chosen.
            Assert.Equal("-", Ui.Call(form, () => Ui.Get<Label>(form, "PrinterLabel").Text));
            Ui.Click(form, "PrinterSetButton");
            // Pressing Set with nothing selected gives a message box and not a printer.
            Assert.Equal("请选择打印机", Ui.Message(form));

            Ui.Call(form, () => Ui.Get<ListBox>(form, "PrinterList").SelectedItem = "PDF");
            Ui.Click(form, "PrinterSetButton");
            // Waits, because Click does not wait for the handler to run.
            Ui.Until(() => Ui.Call(form, () => Ui.Get<Label>(form, "PrinterLabel").Text) == "PDF");
            Assert.Equal("PDF", new IniHelper(Path.Combine(dir, "config.ini")).ReadValue("Default", "Printer"));
            Ui.Close(form);

            // Starts in the same working directory, so it reads the config.ini that was just
            // written.
            var next = Ui.Start();
            Assert.Equal("PDF", Ui.Call(next, () => Ui.Get<Label>(next, "PrinterLabel").Text));
            Assert.Equal("PDF", Ui.Call(next, () => Ui.Get<ListBox>(next, "PrinterList").SelectedItem));
        }

        [Fact]
        public void IniHelperReadsMissingAsEmptyReplacesAKeyAndKeepsTheRest()
        {
            var path = Path.Combine(Ui.Dir(null), "config.ini");
            var ini = new IniHelper(path);
            // A missing file reads as "".
            Assert.Equal("", ini.ReadValue("Default", "Printer"));

            File.WriteAllText(path, "[Global]\nNetworkNoticed=true\n\n[Other]\nPrinter=kept\n");
            // Both a missing section and a missing key read as "".
            Assert.Equal("", ini.ReadValue("Default", "Printer"));
            Assert.Equal("", ini.ReadValue("Global", "Printer"));
            ini.WriteValue("Default", "Printer", "A");
            ini.WriteValue("Global", "Size", "1");
            ini.WriteValue("Default", "Printer", "B");

            Assert.Equal("B", ini.ReadValue("Default", "Printer"));
            Assert.Equal("1", ini.ReadValue("Global", "Size"));
            Assert.Equal("true", ini.ReadValue("Global", "NetworkNoticed"));
            Assert.Equal("kept", ini.ReadValue("Other", "Printer"));
            // Size is inserted before the blank line. Default is appended at the end because it
            // did not exist. The second write to Printer replaced the line instead of adding
            // another.
            Assert.Equal(new[] { "[Global]", "NetworkNoticed=true", "Size=1", "", "[Other]", "Printer=kept", "[Default]", "Printer=B" },
                File.ReadAllLines(path));
        }
    }
}
