/*
 * Tests start-up and the preferences button. The first start, with no config.ini, shows the
 * network notice once, records NetworkNoticed=true, sets the title and status, lists the printers
 * and serves WebSockets on port 8877 of the loopback address only. A second form started while the
 * first still holds the port must report that its service failed to start. The preferences button
 * must open the form's PrintDialog as a modal window.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;
using WebSocketSharp;
using Xunit;

namespace ObmeTix.Tests
{
    public class StartTests : IDisposable
    {
        public void Dispose()
        {
            Ui.CloseAll();
        }

        [Fact]
        public void StartShowsTheNoticeOnceListsPrintersAndServesPort8877()
        {
            // Without a config.ini, the notice is due.
            var dir = Ui.Dir(null);
            var form = Ui.Start();
            Assert.Equal("如有提示，请点击“允许访问网络”", Ui.Message(form));
            // The title carries the version shown to the user.
            Assert.Equal("示例打印助手 v0.8beta", Ui.Call(form, () => form.Text));
            Assert.Equal("等待连接…", Ui.Call(form, () => Ui.Get<Label>(form, "StatusLabel").Text));
            // The CUPS PDF queue must be among the listed printers.
            Assert.Contains("PDF", Ui.Call(form, () => Ui.Get<ListBox>(form, "PrinterList").Items.Cast<string>()));
            Assert.Contains("NetworkNoticed=true", File.ReadAllText(Path.Combine(dir, "config.ini")));
            using (var client = new WebSocket("ws://127.0.0.1:8877/")) {
                client.Connect();
                // A client on this machine can connect on port 8877.
                Assert.True(client.IsAlive);
            }
            // only this machine reaches the service, not its network addresses
            foreach (var address in NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)))
                Assert.Throws<SocketException>(() => new TcpClient().Connect(address, 8877));

            // a later start gives no notice; this one finds the port taken
            var second = Ui.Start();
            // The first form still holds port 8877, so this start reports that its service failed
            // to start.
            Assert.Equal("服务启动失败，请检查8877端口是否被占用", Ui.Message(second));
        }

        [Fact]
        public void PreferencesButtonOpensThePrintDialog()
        {
            Ui.Dir("[Global]\nNetworkNoticed=true\n");
            var form = Ui.Start();
            Ui.Click(form, "MainPrintSettingButton");
            var dialog = Ui.Modal(form);
            // Compares the window with the form held in the dialog's private field named form.
            Assert.Same(Ui.Get<Form>(Ui.Get<PrintDialog>(form, "MainPrintDialog"), "form"), dialog);
            // Closes the dialog on its own thread, which lets the click handler return.
            dialog.Invoke(new Action(dialog.Close));
        }
    }
}
