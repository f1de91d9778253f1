/*
 * Runs the program as a tray icon with no main window. It wires a background poller to a call
 * window and offers a tray menu for logs, an immediate check, an auto-start toggle and a
 * password-protected exit. Poller events are handed to the UI thread through BeginInvoke on a
 * hidden anchor form. There, one CallForm is created lazily, reused for each call and closed when
 * the call is gone. The anchor handle must exist and the event handlers must be attached before
 * the poller thread starts.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace TalnoVel
{
    /// <summary>
    /// 应用上下文：托盘图标 + 轮询线程 + 呼叫窗口。v1.2 为纯展示型大屏窗口。
    /// </summary>
    internal class TrayContext : ApplicationContext
    {
        /// <summary>
        /// This form is never shown; it exists only so its handle can marshal calls onto the UI
        /// thread.
        /// </summary>
        private readonly Form _anchor = new Form();
        private readonly NotifyIcon _tray = new NotifyIcon();
        private readonly Poller _poller = new Poller();
        /// <summary>
        /// The field is null until the first call and is replaced whenever the previous window has
        /// been disposed.
        /// </summary>
        private CallForm _callForm;
        private readonly ToolStripMenuItem _miAuto = new ToolStripMenuItem("开机自动启动");

        public TrayContext()
        {
            Log.W("app", "程序启动 v1.2 班级大屏模式 (exe=" + Application.ExecutablePath + ")");

            _ = _anchor.Handle; // 触发 handle 创建，供后台线程 BeginInvoke

            // 托盘图标
            _tray.Icon = MakeIcon();
            _tray.Visible = true;
            _tray.Text = "青桐呼叫台 · 班级大屏";
            _tray.ContextMenuStrip = BuildMenu();
            _tray.DoubleClick += (s, e) => ShowLogs();

            // The handlers are attached before the thread starts, so no early event is raised
            // without a handler.
            _poller.NewCall += OnNewCall;
            _poller.CallGone += OnCallGone;

            // Marking the thread as background keeps it from holding the process open.
            var th = new Thread(_poller.Run) { IsBackground = true, Name = "poller" };
            th.Start();

            Cfg.ApplyAutoStart();

            // /debug-logs：启动后自动弹出最近日志，便于自助检查有无报错
            var argsArr = Environment.GetCommandLineArgs();
            // Element 0 is the executable path, so the first user argument alone is checked.
            if (argsArr.Length > 1 && argsArr[1] == "/debug-logs")
            {
                ShowLogs();
            }

            Log.W("app", "班级大屏模式运行中，等待呼叫");
        }

        private ContextMenuStrip BuildMenu()
        {
            var cm = new ContextMenuStrip();
            cm.Renderer = new MenuRenderer();
            cm.Font = Theme.Body(10.5f);
            cm.ShowImageMargin = false;
            cm.ShowCheckMargin = false;

            // ---- 顶部标题（衬线，深印色） ----
            var head = new ToolStripLabel("青桐呼叫台 · 班级大屏");
            head.Font = Theme.Disp(12f, true);
            head.Padding = new Padding(14, 8, 14, 8);

            // ---- 功能按钮 ----
            var miLogs = MenuItem("显示最近日志", (s, e) => ShowLogs());
            var miTest = MenuItem("立即检测呼叫", (s, e) => _poller.TriggerNow());

            _miAuto.Checked = Cfg.AutoStart;
            _miAuto.CheckOnClick = true;
            // CheckOnClick flips Checked before Click is raised, so the handler saves the new
            // state, persists it and applies it at once.
            _miAuto.Click += (s, e) =>
            {
                Cfg.AutoStart = _miAuto.Checked;
                Cfg.Save();
                Cfg.ApplyAutoStart();
            };

            var miExit = MenuItem("关闭软件…", (s, e) => TryClose());

            cm.Items.Add(head);
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add(miLogs);
            cm.Items.Add(miTest);
            cm.Items.Add(_miAuto);
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add(miExit);

            return cm;
        }

        private static ToolStripMenuItem MenuItem(string text, EventHandler onClick)
        {
            var m = new ToolStripMenuItem(text);
            m.Padding = new Padding(26, 7, 22, 7);
            m.Click += onClick;
            return m;
        }

        private void OnNewCall(CallInfo c)
        {
            // BeginInvoke on a disposed control throws, so late events are dropped here.
            if (_anchor.IsDisposed) return;
            _anchor.BeginInvoke((Action)(() =>
            {
                try
                {
                    // A closed CallForm is disposed, so the next call builds a fresh window that
                    // shares the same poller.
                    if (_callForm == null || _callForm.IsDisposed)
                        _callForm = new CallForm(_poller);
                    _callForm.ShowCall(c);
                }
                catch (Exception ex)
                {
                    Log.Crash("CallForm", ex);
                }
            }));
        }

        private void OnCallGone()
        {
            if (_anchor.IsDisposed) return;
            _anchor.BeginInvoke((Action)(() =>
            {
                try
                {
                    // The window is closed only if it is currently shown; otherwise nothing
                    // happens.
                    if (_callForm != null && !_callForm.IsDisposed && _callForm.Visible)
                        _callForm.Close();
                }
                catch (Exception ex)
                {
                    Log.Crash("OnCallGone", ex);
                }
            }));
        }

        private void ShowLogs()
        {
            try
            {
                // Each request opens a separate LogsForm, so several can be open at once.
                var f = new LogsForm();
                f.Show();
                f.Focus();
            }
            catch (Exception ex)
            {
                Log.Crash("LogsForm", ex);
            }
        }

        private void TryClose()
        {
            using (var pf = new PasswordForm())
            {
                pf.ShowDialog();
                // Unlocked is read before the using block disposes the dialog.
                if (!pf.Unlocked) return;
            }
            Log.W("exit", "用户通过托盘菜单关闭软件");
            try
            {
                // The icon is hidden first so it does not linger in the notification area after
                // the process ends.
                _tray.Visible = false;
                _poller.Stop();
            }
            catch { }
            // The process ends here without returning to Main, and Windows releases the
            // single-instance mutex.
            Environment.Exit(0);
        }

        // ---- 托盘图标：印章底 + 「呼」 ----
        private static Icon MakeIcon()
        {
            try
            {
                using (var bmp = new Bitmap(64, 64))
                using (var g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (var bg = Rounded(2, 2, 60, 60, 13))
                    using (var b = new SolidBrush(Theme.Seal))
                        g.FillPath(b, bg);
                    using (var inner = Rounded(7, 7, 50, 50, 10))
                    using (var p = new Pen(Color.FromArgb(120, Theme.PaperText), 2f))
                        g.DrawPath(p, inner);
                    TextRenderer.DrawText(g, "呼", Theme.Disp(30f, true),
                        new Rectangle(0, 0, 64, 64), Theme.PaperText,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    // GetHicon creates an icon handle separate from the bitmap, so disposing the
                    // bitmap keeps the icon usable.
                    return Icon.FromHandle(bmp.GetHicon());
                }
            }
            catch
            {
                // If drawing fails, the stock application icon is used so the tray still shows
                // something.
                return SystemIcons.Application;
            }
        }

        /// <summary>
        /// Builds a rounded rectangle from four quarter arcs, running clockwise from top-left. For
        /// example, Rounded(2, 2, 60, 60, 13) uses 26×26 boxes at (2,2), (36,2), (36,36) and
        /// (2,36), and CloseFigure joins the last arc back to the first. This needs r*2 no larger
        /// than w or h.
        /// </summary>
        private static GraphicsPath Rounded(int x, int y, int w, int h, int r)
        {
            var p = new GraphicsPath();
            p.AddArc(x, y, r * 2, r * 2, 180, 90);
            p.AddArc(x + w - r * 2, y, r * 2, r * 2, 270, 90);
            p.AddArc(x + w - r * 2, y + h - r * 2, r * 2, r * 2, 0, 90);
            p.AddArc(x, y + h - r * 2, r * 2, r * 2, 90, 90);
            p.CloseFigure();
            return p;
        }
    }
}
