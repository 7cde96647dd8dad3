using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using System.Net;
using System.Threading;

// 逍遥 · 托盘宿主（不用 .NET 4.8，直接 csc 编译，体积极小）
// 编译：csc /target:winexe /reference:System.Windows.Forms.dll /reference:System.Drawing.dll /out:xy_trayhost.exe TrayHost.cs
static class Program {
    static NotifyIcon ni;
    static Mutex single;
    static int port = 8899;
    static string baseUrl { get { return "http://127.0.0.1:" + port; } }
    /// <summary>
    /// Path given by --exe; when it is empty, the icon falls back and OpenLog looks for a relative
    /// data\logs\app.log.
    /// </summary>
    static string exePath = "";
    /// <summary>
    /// Counts consecutive failed pings. Any success resets it, so only three misses in a row (about
    /// nine seconds) end the tray.
    /// </summary>
    static int fails = 0;

    [STAThread]
    static void Main(string[] args) {
        int parsed;
        for (int i = 0; i < args.Length; i++) {
            // A bad or missing --port value leaves the default port.
            if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[i + 1], out parsed)) port = parsed;
            if (args[i] == "--exe" && i + 1 < args.Length) exePath = args[i + 1];
        }
        bool created;
        // The name includes the port, so trays for different ports can coexist. If creating the
        // mutex throws, the tray runs anyway instead of exiting.
        try { single = new Mutex(true, "Local\\XiaoyaoTray_" + port, out created); }
        catch { created = true; }
        if (!created) return;                       // 已经有托盘在跑了

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        Icon icon = null;
        try {
            string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tray.ico");
            // Icon order is tray.ico beside this exe at 16x16, then the icon of the --exe file,
            // then the stock application icon.
            if (File.Exists(p)) icon = new Icon(p, 16, 16);
        } catch { }
        if (icon == null && exePath.Length > 0 && File.Exists(exePath)) {
            try { icon = Icon.ExtractAssociatedIcon(exePath); } catch { }
        }
        if (icon == null) icon = SystemIcons.Application;

        ni = new NotifyIcon();
        ni.Icon = icon;
        ni.Text = "逍遥 · AI 小说创作平台（后台运行中）";
        ni.Visible = true;

        var menu = new ContextMenuStrip();
        var itOpen = new ToolStripMenuItem("打开界面");
        itOpen.Font = new Font(itOpen.Font, FontStyle.Bold);
        itOpen.Click += delegate { OpenUi(); };
        menu.Items.Add(itOpen);
        var itDir = new ToolStripMenuItem("打开稿件文件夹");
        itDir.Click += delegate { OpenDir(); };
        menu.Items.Add(itDir);
        var itLog = new ToolStripMenuItem("查看运行日志");
        itLog.Click += delegate { OpenLog(); };
        menu.Items.Add(itLog);
        menu.Items.Add(new ToolStripSeparator());
        var itExit = new ToolStripMenuItem("退出（停止后台服务）");
        itExit.Click += delegate { StopAll(); };
        menu.Items.Add(itExit);

        ni.ContextMenuStrip = menu;
        ni.DoubleClick += delegate { OpenUi(); };

        try {
            ni.ShowBalloonTip(4000, "逍遥已在后台运行",
                "关掉浏览器窗口不会停止写作任务。要彻底退出请右键这个图标 → 退出。",
                ToolTipIcon.Info);
        } catch { }

        // 监视服务：它要是没了，托盘就跟着退
        var t = new System.Windows.Forms.Timer();
        t.Interval = 3000;
        t.Tick += delegate {
            if (Ping()) { fails = 0; return; }
            fails++;
            if (fails >= 3) Quit();
        };
        t.Start();

        // Run without a form keeps the loop alive until Quit. Timer ticks and menu clicks all run
        // on this thread.
        Application.Run();
    }

    static bool Ping() {
        try {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(baseUrl + "/api/ping");
            // Clearing the proxy keeps the loopback call direct. Any exception, including a
            // timeout or an error status, counts as a failed ping.
            req.Proxy = null;
            req.Timeout = 2000;
            req.ReadWriteTimeout = 2000;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                return resp.StatusCode == HttpStatusCode.OK;
            }
        } catch { return false; }
    }

    static void OpenUi() {
        // 优先用 Edge/Chrome 的「应用模式」单独开一个窗口，像个真正的客户端；找不到就用浏览器开标签页
        try {
            string pf = Environment.GetEnvironmentVariable("ProgramFiles") ?? @"C:\Program Files";
            string pf86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? @"C:\Program Files (x86)";
            string[] cands = new string[] {
                Path.Combine(pf86, @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(pf, @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(pf, @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(pf86, @"Google\Chrome\Application\chrome.exe")
            };
            // The first candidate that exists is launched in app mode at baseUrl. If none exists,
            // or the launch throws, the URL goes to the default handler.
            foreach (string c in cands) {
                if (File.Exists(c)) {
                    Process.Start(c, "--app=" + baseUrl + " --window-size=1500,960");
                    return;
                }
            }
            Process.Start(baseUrl);
        } catch {
            try { Process.Start(baseUrl); } catch { }
        }
    }

    static void OpenDir() {
        try {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "逍遥稿件");
            if (!Directory.Exists(dir)) dir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            Process.Start("explorer.exe", dir);
        } catch { }
    }

    static void OpenLog() {
        try {
            string dir = exePath.Length > 0 ? Path.GetDirectoryName(exePath) ?? "" : "";
            string log = Path.Combine(dir, "data", "logs", "app.log");
            if (File.Exists(log)) Process.Start("notepad.exe", log);
        } catch { }
    }

    static void StopAll() {
        try {
            WebRequest req = WebRequest.Create(baseUrl + "/api/shutdown");
            req.Method = "POST";
            req.Proxy = null;
            req.ContentLength = 0;
            req.Timeout = 3000;
            using (req.GetResponse()) { }
        } catch { }
        // The pause gives the service time to act on the shutdown before the tray goes away. Quit
        // runs even if the request failed.
        Thread.Sleep(700);
        Quit();
    }

    static void Quit() {
        try { ni.Visible = false; } catch { }
        try { Application.Exit(); } catch { }
        // Exit ends the process at once, so a pending timer tick or menu handler cannot run after
        // Quit.
        Environment.Exit(0);
    }
}
