using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Command;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketBase.Logging;
using SuperSocket.SocketBase.Protocol;
using SuperWebSocket;




namespace ObmeTix
{
    public class MainForm : Form
    {

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        
        private const string APP_NAME    = "示例打印助手";
        private const int    APP_VERSION_MAJOR  = 0;
        private const int    APP_VERSION_MINOR  = 8;
        private const string APP_VERSION_SUFFIX = "beta";
        /// <summary>
        /// Used both to bind the server and in the port-in-use error messages.
        /// </summary>
        private const int WEB_SOCKET_PORT = 8877;

        private const string STATUS_WAITING_CONNECT = "等待连接";
        private const string STATUS_CONNECTED       = "已连接";
        private const string STATUS_DISCONNECTED    = "连接断开";
        private const string STATUS_PRINTING        = "正在打印";
        private const string STATUS_WAIT_PRINT      = "等待打印";
        private const string STATUS_RECEIVE_DATA    = "接收数据";
        private const string STATUS_NO_PRINTER      = "没有选择打印机";
        private const string STATUS_PREVIEWING      = "预览";
        

        /// <summary>
        /// Null means no printer is chosen. The UI thread writes it and the queue thread reads it.
        /// </summary>
        private string currentPrinter;
        /// <summary>
        /// AppServer's message handler fills it from server threads, and queueThreadRun is the only
        /// reader.
        /// </summary>
        private ConcurrentQueue<Payload> queue = new ConcurrentQueue<Payload>();
        /// <summary>
        /// One shared instance whose Width and Height are overwritten for every job.
        /// </summary>
        private PaperSize paperSize;
        private AppServer appServer;

        private Thread queueThread;
        /// <summary>
        /// Keeps queueThreadRun looping until FormClosing sets it to false.
        /// </summary>
        private bool running;


        public MainForm()
        {
            InitializeComponent();
            this.StartPosition = FormStartPosition.CenterScreen;
            // The constructor only configures the server; it starts listening in MainForm_Load.
            appServer = new AppServer(this);
        }
        
        
        /// <summary>
        /// Lists printers in the order InstalledPrinters reports them; PrinterList holds the plain
        /// names.
        /// </summary>
        private void initPrinters() {
        
            for (var i =0; i < PrinterSettings.InstalledPrinters.Count; i++)
            {
                var printerName = PrinterSettings.InstalledPrinters[i];
                PrinterList.Items.Add(printerName);
            }
        }
        

        
        
        private void MainForm_Load(object sender, EventArgs e)
        {
            initPrinters();
            running = true;
            // Passing null shows "-" and writes nothing to config.ini.
            setCurrentPrinter(null);
            paperSize = new PaperSize();
            
            var ini = new IniHelper(Directory.GetCurrentDirectory()+"/config.ini");
            var noticed = ini.ReadValue("Global", "NetworkNoticed");
            // When the stored NetworkNoticed value is empty, the notice is shown once, and the key
            // is set so later starts skip it.
            if ("" == noticed) {
                System.Windows.Forms.MessageBox.Show("如有提示，请点击“允许访问网络”");
                ini.WriteValue("Global", "NetworkNoticed", "true");
            }
            
            this.Text = APP_NAME + " v" + APP_VERSION_MAJOR + "." + APP_VERSION_MINOR+APP_VERSION_SUFFIX;

            // If the server fails to start, this returns before the worker thread starts and
            // before the saved printer is restored, so no job is processed.
            if (!appServer.start()) {
                System.Windows.Forms.MessageBox.Show("服务启动失败，请检查"+WEB_SOCKET_PORT+"端口是否被占用");
                log.Error("服务启动失败，请检查"+WEB_SOCKET_PORT+"端口是否被占用");
                return;
            }
            
            // A plain Thread is a foreground thread, so it ends only when running becomes false.
            queueThread = new Thread(queueThreadRun);
            queueThread.Start();
            
            // The saved printer is selected only if it is still installed.
            var lastPrinter = ini.ReadValue("Default", "Printer");
            if (lastPrinter != null && PrinterList.Items.Contains(lastPrinter)) {
                PrinterList.SelectedIndex = PrinterList.Items.IndexOf(lastPrinter);
                setCurrentPrinter(lastPrinter);
            }
        }
        
        /// <summary>
        /// Polls every 10 ms. Any exception from a job is caught here and reported to that job's
        /// client as code -1 "error", so the loop goes on with the next job.
        /// </summary>
        private void queueThreadRun() {
            while (running) {
                Payload payload;
                if (queue.Count > 0 && queue.TryDequeue(out payload)) {
                    try {
                        printQueue(payload);
                    } catch (Exception) {
                        payload.session.Send(PayloadUtil.pack(-1, "error"));
                    }
                }
                Thread.Sleep(10);
            }
        }
        
        private void printQueue(Payload payload) {
        
            if (currentPrinter == null) {
                setStatus(STATUS_NO_PRINTER);
                payload.session.Send(PayloadUtil.pack(-1, "no printer selected"));
                return;
            }
            
            
            PrintDocument MainPrintDocument = new PrintDocument();
            MainPrintDocument.PrintController = new StandardPrintController();
            

            MainPrintDocument.DefaultPageSettings.PrinterSettings.PrinterName = currentPrinter;

            // Uses the first resolution of kind High; if there is none, the printer's default
            // stays.
            for (var i = 0; i < MainPrintDocument.DefaultPageSettings.PrinterSettings.PrinterResolutions.Count; i++) {
                var resolution = MainPrintDocument.DefaultPageSettings.PrinterSettings.PrinterResolutions[i];
                if (resolution.Kind == PrinterResolutionKind.High) {
                    MainPrintDocument.DefaultPageSettings.PrinterResolution = resolution;
                    break;
                }
            }
            
            // Paper size is in hundredths of an inch, e.g. 80 mm gives 80000/254 = 314.96,
            // truncated to 314.
            paperSize.Width  = convert_MM_to_1_100_Inch(payload.width);
            paperSize.Height = convert_MM_to_1_100_Inch(payload.height);
            
            MainPrintDocument.DefaultPageSettings.PaperSize = paperSize;
            
            var ms = new MemoryStream(payload.image);
            Image image = Image.FromStream(ms);
            
            // The control must be changed on the UI thread. The old image is disposed only after
            // it is replaced, and the new one stays in use by PrintPage below.
            this.Invoke(new Action(()=>{
                var previous = PreviewPictureBox.BackgroundImage;
                PreviewPictureBox.BackgroundImage = image;
                if (previous != null) previous.Dispose();
            }));
            
            // Draws the image into a bitmap sized to the job's millimetres at the device DPI, then
            // stretches that bitmap over PageBounds as one page.
            MainPrintDocument.PrintPage += new PrintPageEventHandler((object sender, PrintPageEventArgs ev) => {
                //MM转换成像素

                int w = convert_MM_to_Px_for_X(ev.Graphics, payload.width);
                // For example, 80 mm at 600 dpi gives 80*600/25.4 = 1889.76, truncated to 1889
                // pixels.
                int h = convert_MM_to_Px_for_Y(ev.Graphics, payload.height);
                
                ev.Graphics.InterpolationMode=InterpolationMode.High;
                ev.Graphics.SmoothingMode=SmoothingMode.HighQuality;
                
                Bitmap b = new Bitmap(w, h);
                b.SetResolution(ev.Graphics.DpiX, ev.Graphics.DpiY);
                Graphics t = Graphics.FromImage(b);
                t.DrawImage(image, 0, 0, b.Width, b.Height);
                
                ev.Graphics.DrawImage(b, ev.PageBounds);
                t.Dispose();
                b.Dispose();
                ev.HasMorePages = false;
            });
            
            // In preview-only mode the document is only attached to the preview dialog and nothing
            // is printed; the client still gets "ok".
            if (PreviewOnlyCheckBox.Checked) {
                MainPrintPreviewDialog.Document = MainPrintDocument;
                setStatus(STATUS_PREVIEWING);
            } else {
                setStatus(STATUS_PRINTING);
                
                // Invoke blocks this thread until Print returns, so jobs print one after another
                // in queue order.
                this.Invoke(new Action(() => {
                    MainPrintDocument.Print();
                }));
                
                setStatus(STATUS_WAIT_PRINT);
            }
            payload.session.Send(PayloadUtil.pack(0, "ok"));
        }
        
        private int convert_MM_to_Px_for_X(Graphics g, int mm) {
            // There are 25.4 mm to an inch; the result is truncated toward zero.
            return (int) (mm * g.DpiX / 25.4);
        }
        private int convert_MM_to_Px_for_Y(Graphics g, int mm) {
            return (int)(mm * g.DpiY / 25.4);
        }
        private int convert_MM_to_1_100_Inch(int mm) {
            // Equals mm / 2.54, since one hundredth of an inch is 0.254 mm.
            return (int) (mm*1000.0/254);
        }
            
        private void PrinterSetButton_Click(object sender, EventArgs e)
        {
            if (PrinterList.SelectedIndex >=0)
            {
                setCurrentPrinter(PrinterList.SelectedItem.ToString());
            } else {
                System.Windows.Forms.MessageBox.Show("请选择打印机");
            }
        }
        
        
        /// <summary>
        /// Safe to call from the queue or server threads; it marshals to the UI thread when needed.
        /// </summary>
        private void setStatus(string status) {
        
            if (StatusLabel.InvokeRequired) {
                this.Invoke(new Action(() => { StatusLabel.Text = status; }));
            } else {
                StatusLabel.Text = status;
            }
        }
        
        private void setCurrentPrinter(string name) {
            currentPrinter = name;
            // Called only from UI-thread handlers, so the label is set directly.
            PrinterLabel.Text = null==currentPrinter?"-":currentPrinter;
            
            // Only a real name is saved, under Default/Printer, which MainForm_Load reads back.
            if (name != null) {
                var ini = new IniHelper(Directory.GetCurrentDirectory()+"/config.ini");
                ini.WriteValue("Default", "Printer", name);
            }
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The queue thread leaves its loop after the current job and at most one 10 ms sleep.
            running = false;
        }

        private void MainPrintSettingButton_Click(object sender, EventArgs e)
        {
            MainPrintDialog.ShowDialog();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        //嵌套类
        
        class AppServer {
            /// <summary>
            /// Owning form, used to reach its queue and setStatus from server callbacks.
            /// </summary>
            MainForm context;
            WebSocketServer appServer = new WebSocketServer();

            public AppServer(MainForm context) {
                this.context = context;
                appServer.NewMessageReceived += new SessionHandler<WebSocketSession, string>(newMessageReceived);
                // A failed setup only shows a message; the object is still built, and start() then
                // fails in MainForm_Load.
                if (!setup()) {
                    System.Windows.Forms.MessageBox.Show("启动失败，请检查"+WEB_SOCKET_PORT+"端口是否被占用");
                    log.Error("启动失败，请检查"+WEB_SOCKET_PORT+"端口是否被占用");
                }
            }
            
            public bool setup() {
                var serverConfig = new ServerConfig();
                // Binds to loopback only, so only clients on this machine can connect.
                serverConfig.Ip = "127.0.0.1";
                serverConfig.Port = WEB_SOCKET_PORT;
                
                // Buffers and the maximum request length are 10485760 bytes (10 MiB), which limits
                // the size of the encoded image. At most 5 clients may connect at once.
                serverConfig.ReceiveBufferSize = 10485760;
                serverConfig.MaxRequestLength  = 10485760;
                serverConfig.SendBufferSize    = 10485760;
                serverConfig.MaxConnectionNumber = 5;

                return appServer.Setup(serverConfig);
            }

            public bool start() {
                return appServer.Start();
            }
            

            /// <summary>
            /// Runs on a server thread. On success it stores the session in the payload so
            /// printQueue can reply to the sender; otherwise it replies -1 at once.
            /// </summary>
            private void newMessageReceived(WebSocketSession session, string message) {
                context.setStatus(MainForm.STATUS_RECEIVE_DATA);
                var payload = PayloadUtil.parse(message);
                if (payload.success) {
                    payload.session = session;
                    context.queue.Enqueue(payload);
                } else {
                    session.Send(PayloadUtil.pack(-1, "error"));
                }
            }
        }
        
        /// <summary>
        /// Builds and places the controls and wires the Click, Load and FormClosing handlers.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.PrinterList = new System.Windows.Forms.ListBox();
            this.PrinterSetButton = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.PrinterLabel = new System.Windows.Forms.Label();
            this.StatusLabel = new System.Windows.Forms.Label();
            this.MainPrintDocument = new System.Drawing.Printing.PrintDocument();
            this.MainPrintPreviewDialog = new System.Windows.Forms.PrintPreviewDialog();
            this.MainPrintDialog = new System.Windows.Forms.PrintDialog();
            this.PreviewPictureBox = new System.Windows.Forms.PictureBox();
            this.PreviewOnlyCheckBox = new System.Windows.Forms.CheckBox();
            this.MainPrintSettingButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.PreviewPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // PrinterList
            // 
            this.PrinterList.FormattingEnabled = true;
            this.PrinterList.ItemHeight = 12;
            this.PrinterList.Location = new System.Drawing.Point(192, 83);
            this.PrinterList.Name = "PrinterList";
            this.PrinterList.Size = new System.Drawing.Size(120, 136);
            this.PrinterList.TabIndex = 0;
            // 
            // PrinterSetButton
            // 
            this.PrinterSetButton.Location = new System.Drawing.Point(192, 225);
            this.PrinterSetButton.Name = "PrinterSetButton";
            this.PrinterSetButton.Size = new System.Drawing.Size(120, 30);
            this.PrinterSetButton.TabIndex = 1;
            this.PrinterSetButton.Text = "设置为当前打印机";
            this.PrinterSetButton.UseVisualStyleBackColor = true;
            this.PrinterSetButton.Click += new System.EventHandler(this.PrinterSetButton_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(15, 23);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(53, 12);
            this.label1.TabIndex = 2;
            this.label1.Text = "打印机：";
            // 
            // PrinterLabel
            // 
            this.PrinterLabel.AutoSize = true;
            this.PrinterLabel.Location = new System.Drawing.Point(69, 23);
            this.PrinterLabel.Name = "PrinterLabel";
            this.PrinterLabel.Size = new System.Drawing.Size(11, 12);
            this.PrinterLabel.TabIndex = 5;
            this.PrinterLabel.Text = "-";
            // 
            // StatusLabel
            // 
            this.StatusLabel.AutoSize = true;
            this.StatusLabel.ForeColor = System.Drawing.Color.OrangeRed;
            this.StatusLabel.Location = new System.Drawing.Point(15, 54);
            this.StatusLabel.Name = "StatusLabel";
            this.StatusLabel.Size = new System.Drawing.Size(65, 12);
            this.StatusLabel.TabIndex = 8;
            this.StatusLabel.Text = "等待连接…";
            // 
            // MainPrintPreviewDialog
            // 
            this.MainPrintPreviewDialog.AutoScrollMargin = new System.Drawing.Size(0, 0);
            this.MainPrintPreviewDialog.AutoScrollMinSize = new System.Drawing.Size(0, 0);
            this.MainPrintPreviewDialog.ClientSize = new System.Drawing.Size(400, 300);
            this.MainPrintPreviewDialog.Enabled = true;
            this.MainPrintPreviewDialog.Icon = ((System.Drawing.Icon)(resources.GetObject("MainPrintPreviewDialog.Icon")));
            this.MainPrintPreviewDialog.Name = "MainPrintPreviewDialog";
            this.MainPrintPreviewDialog.ShowIcon = false;
            this.MainPrintPreviewDialog.Visible = false;
            // 
            // MainPrintDialog
            // 
            this.MainPrintDialog.UseEXDialog = true;
            // 
            // PreviewPictureBox
            // 
            this.PreviewPictureBox.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.PreviewPictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.PreviewPictureBox.Location = new System.Drawing.Point(17, 83);
            this.PreviewPictureBox.Name = "PreviewPictureBox";
            this.PreviewPictureBox.Size = new System.Drawing.Size(161, 136);
            this.PreviewPictureBox.TabIndex = 9;
            this.PreviewPictureBox.TabStop = false;
            // 
            // PreviewOnlyCheckBox
            // 
            this.PreviewOnlyCheckBox.AutoSize = true;
            this.PreviewOnlyCheckBox.Location = new System.Drawing.Point(17, 236);
            this.PreviewOnlyCheckBox.Name = "PreviewOnlyCheckBox";
            this.PreviewOnlyCheckBox.Size = new System.Drawing.Size(120, 16);
            this.PreviewOnlyCheckBox.TabIndex = 10;
            this.PreviewOnlyCheckBox.Text = "只显示预览不打印";
            this.PreviewOnlyCheckBox.UseVisualStyleBackColor = true;
            // 
            // MainPrintSettingButton
            // 
            this.MainPrintSettingButton.Location = new System.Drawing.Point(230, 14);
            this.MainPrintSettingButton.Name = "MainPrintSettingButton";
            this.MainPrintSettingButton.Size = new System.Drawing.Size(86, 30);
            this.MainPrintSettingButton.TabIndex = 11;
            this.MainPrintSettingButton.Text = "打印机首选项";
            this.MainPrintSettingButton.UseVisualStyleBackColor = true;
            this.MainPrintSettingButton.Click += new System.EventHandler(this.MainPrintSettingButton_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(328, 269);
            this.Controls.Add(this.MainPrintSettingButton);
            this.Controls.Add(this.PreviewOnlyCheckBox);
            this.Controls.Add(this.PreviewPictureBox);
            this.Controls.Add(this.StatusLabel);
            this.Controls.Add(this.PrinterLabel);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.PrinterSetButton);
            this.Controls.Add(this.PrinterList);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = APP_NAME;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.PreviewPictureBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ListBox PrinterList;
        private System.Windows.Forms.Button PrinterSetButton;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label PrinterLabel;
        private System.Windows.Forms.Label StatusLabel;
        private System.Drawing.Printing.PrintDocument MainPrintDocument;
        private System.Windows.Forms.PrintPreviewDialog MainPrintPreviewDialog;
        private System.Windows.Forms.PrintDialog MainPrintDialog;
        private System.Windows.Forms.PictureBox PreviewPictureBox;
        private System.Windows.Forms.CheckBox PreviewOnlyCheckBox;
        private System.Windows.Forms.Button MainPrintSettingButton;
        

    }
}
