/*
 * Builds a Windows Forms tray-style client that polls a call server and puts the newest call on a
 * full-screen, always-on-top window until someone closes it. A background Poller thread fetches
 * the call list every 3 seconds through Net, remembers the id it last showed, and raises NewCall
 * or CallGone when that call leaves the list. Closing CallForm acknowledges the call once through
 * Poller.Ack on a worker task. Cfg holds the settings and the AppData folder that both Cfg and Log
 * write into. LogsForm fetches the server's broadcast log on demand, and Theme supplies the
 * colors, fonts and styled controls that every form uses.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TalnoVel
{
    /// <summary>Shared colors, fonts and control factories.</summary>
    internal static class Theme
    {
        public static readonly Color Paper = Color.FromArgb(234, 241, 236);
        public static readonly Color CardBg = Color.White;
        public static readonly Color Ink = Color.FromArgb(34, 48, 71);
        public static readonly Color Ink2 = Color.FromArgb(102, 114, 127);
        public static readonly Color Seal = Color.FromArgb(194, 64, 42);
        public static readonly Color SealDeep = Color.FromArgb(163, 51, 34);
        public static readonly Color Line = Color.FromArgb(217, 227, 220);
        public static readonly Color Night = Color.FromArgb(23, 32, 46);
        public static readonly Color Amber = Color.FromArgb(232, 194, 106);
        public static readonly Color PaperText = Color.FromArgb(255, 246, 239);

        public static readonly StringFormat CenterFmt = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };

        /// <summary>Chinese serif display family, with fallbacks.</summary>
        public static FontFamily KaiFamily()
        {
            // Constructing a FontFamily for a family that is not installed throws
            // ArgumentException, so each name is tried in turn: first the Latin name, then the
            // Chinese name of the same face, then the generic sans-serif family.
            try { return new FontFamily("KaiTi"); }
            catch
            {
                try { return new FontFamily("楷体"); }
                catch { return FontFamily.GenericSansSerif; }
            }
        }
        public static Font Disp(float size, bool bold = true)
        {
            // A new Font is created on every call, and its owner must dispose it; CallForm.SetFont
            // does this for the fonts it replaces.
            return new Font(KaiFamily(), size, bold ? FontStyle.Bold : FontStyle.Regular);
        }
        public static Font Body(float size, bool bold = false)
        {
            return new Font("Microsoft YaHei UI", size, bold ? FontStyle.Bold : FontStyle.Regular);
        }

        /// <summary>White card with a hairline border.</summary>
        public static Panel Card(int x, int y, int w, int h)
        {
            var p = new Panel { Left = x, Top = y, Width = w, Height = h, BackColor = CardBg };
            // The border is drawn at Width-1 and Height-1 because DrawRectangle covers its right
            // and bottom edges inclusively, so a full-size rectangle would be clipped there.
            p.Paint += (s, e) =>
            {
                using (var pen = new Pen(Line, 1.5f))
                    e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1);
            };
            return p;
        }
        public static Button SealButton(string text, int w, int h)
        {
            var c = new Button
            {
                Text = text, Width = w, Height = h,
                FlatStyle = FlatStyle.Flat,
                BackColor = Seal, ForeColor = PaperText,
                Font = Body(10.5f, true),
                Cursor = Cursors.Hand, TabStop = true
            };
            // With the flat border set to zero, only the seal fill shows and the button has no
            // outline.
            c.FlatAppearance.BorderSize = 0;
            return c;
        }
        public static Button QuietButton(string text, int w, int h)
        {
            var c = new Button
            {
                Text = text, Width = w, Height = h,
                FlatStyle = FlatStyle.Flat,
                BackColor = CardBg, ForeColor = Ink,
                Font = Body(10.5f),
                Cursor = Cursors.Hand, TabStop = true
            };
            c.FlatAppearance.BorderColor = Line;
            c.FlatAppearance.BorderSize = 1;
            return c;
        }
        /// <summary>1px hairline border around a TextBox.</summary>
        public static Panel BorderedInput(TextBox box, int w)
        {
            // The panel's own Line color shows through its 1px padding on all four sides, which
            // draws the hairline; the height is the box height plus those two pixels.
            var c = new Panel { Width = w, Height = box.Height + 2, BackColor = Line, Padding = new Padding(1) };
            box.BorderStyle = BorderStyle.None;
            box.BackColor = Color.FromArgb(251, 252, 251);
            box.ForeColor = Ink;
            box.Font = Body(11f);
            // The width is two less than the panel's so the box fits inside the 1px padding on the
            // left and right.
            box.Width = w - 2;
            c.Controls.Add(box);
            return c;
        }
    }

    /// <summary>
    /// Overrides only the dropdown background, image margin, border and separator colors, so menus
    /// are white with hairline separators and every other color keeps the professional default.
    /// </summary>
    internal class MenuColors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground { get { return Color.White; } }
        public override Color ImageMarginGradientBegin { get { return Color.White; } }
        public override Color ImageMarginGradientMiddle { get { return Color.White; } }
        public override Color ImageMarginGradientEnd { get { return Color.White; } }
        public override Color MenuBorder { get { return Theme.Line; } }
        public override Color MenuItemBorder { get { return Color.Transparent; } }
        public override Color SeparatorDark { get { return Theme.Line; } }
        public override Color SeparatorLight { get { return Theme.Line; } }
    }
    internal class MenuRenderer : ToolStripProfessionalRenderer
    {
        public MenuRenderer() : base(new MenuColors()) { }
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            var g = e.Graphics;
            // The whole item is painted white first, so a deselected item loses its earlier
            // highlight.
            g.FillRectangle(Brushes.White, new Rectangle(Point.Empty, e.Item.Size));
            if (e.Item.Selected && e.Item.Enabled)
            {
                // The highlight is inset by 3px at the sides and 1px at the top and bottom, so
                // selected items look like separate seal-colored blocks.
                using (var b = new SolidBrush(Theme.Seal))
                    g.FillRectangle(b, new Rectangle(3, 1, e.Item.Width - 6, e.Item.Height - 2));
            }
        }
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            var it = e.Item;
            var lbl = it as ToolStripLabel;
            // ToolStripLabel items act as headers: they are drawn in the serif display font at
            // x=14 with no selection color, and the method returns early.
            if (lbl != null)
            {
                using (var f = Theme.Disp(12f))
                    TextRenderer.DrawText(e.Graphics, it.Text, f, new Rectangle(new Point(14, 0), it.Size), Theme.Ink, TextFormatFlags.VerticalCenter);
                return;
            }
            var mi = it as ToolStripMenuItem;
            // Text color depends on state: disabled items use the muted ink, selected items use
            // the light text over the seal fill, and all others use the normal ink.
            Color col = !it.Enabled ? Theme.Ink2 : it.Selected ? Theme.PaperText : Theme.Ink;
            // Item text starts at x=26 so the check mark drawn in the 8–26 band does not overlap
            // it.
            TextRenderer.DrawText(e.Graphics, it.Text, it.Font, new Rectangle(new Point(26, 0), it.Size), col,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            if (mi != null && mi.Checked)
            {
                using (var f = Theme.Body(10.5f, true))
                    TextRenderer.DrawText(e.Graphics, "\u2713", f, new Rectangle(8, 0, 18, it.Height),
                        it.Selected ? Theme.PaperText : Theme.Seal, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }

    // ---------------- Config ----------------
    internal static class Cfg
    {
        /// <summary>
        /// Placeholder settings. Only AutoStart and Server are read from and written to
        /// config.json; the key and password are never loaded from it.
        /// </summary>
        public static string Server = "https://callst.example";
        /// <summary>
        /// AutoStart and Server are the only fields that Save writes and Load reads back from
        /// config.json.
        /// </summary>
        public static bool AutoStart = true;
        public static string ClientKey = "YOUR_CLIENT_KEY";
        public static string Password = "YOUR_PASSWORD";

        private static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalnoVel");
        private static readonly string AppDataConfig = Path.Combine(Dir, "config.json");

        /// <summary>
        /// The AppData folder is shared, and Log.FilePath puts its logs subfolder inside it.
        /// </summary>
        public static string DataDir { get { return Dir; } }

        public static void Load()
        {
            var ser = new JavaScriptSerializer();
            // With no config file the defaults stay as they are; a broken file is logged and also
            // leaves the defaults in place.
            if (File.Exists(AppDataConfig))
            {
                try
                {
                    var d = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(AppDataConfig));
                    if (d != null) AutoStart = Bool(d, "autostart", AutoStart);
                    // Net.Str returns "" for a null dictionary or a missing key, so an empty or
                    // absent "server" keeps the current address.
                    if (Net.Str(d, "server").Length > 0) Server = Net.Str(d, "server");
                }
                catch (Exception ex) { Log.W("config", "读取失败: " + ex.Message); }
            }
        }
        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var ser = new JavaScriptSerializer();
                var d = new Dictionary<string, object>();
                d["autostart"] = AutoStart;
                d["server"] = Server;
                // UTF8Encoding(false) writes the JSON without a byte-order mark.
                File.WriteAllText(AppDataConfig, ser.Serialize(d), new UTF8Encoding(false));
            }
            catch (Exception ex) { Log.W("config", "保存失败: " + ex.Message); }
        }
        private static bool Bool(Dictionary<string, object> d, string k, bool def)
        {
            // Only a real JSON boolean is accepted; a string such as "true" or a number falls back
            // to the default.
            object v; return d.TryGetValue(k, out v) && v is bool ? (bool)v : def;
        }
        public static void ApplyAutoStart()
        {
            try
            {
                // CreateSubKey opens the per-user Run key, or creates it if needed, so no
                // elevation is required.
                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    if (k == null) return;
                    // The executable path is quoted so the command still runs if the path contains
                    // spaces.
                    if (AutoStart) k.SetValue("TalnoVel", "\"" + Application.ExecutablePath + "\"");
                    else k.DeleteValue("TalnoVel", false);
                }
            }
            catch (Exception ex) { Log.W("autostart", ex.Message); }
        }
    }

    // ---------------- Logger ----------------
    internal static class Log
    {
        private static readonly object Gate = new object();
        private static string FilePath
        {
            // The path is worked out again on each write and uses the year and month, so logs roll
            // over to a new file each calendar month.
            get
            {
                return Path.Combine(Path.Combine(Cfg.DataDir, "logs"),
                    "app-" + DateTime.Now.ToString("yyyyMM") + ".log");
            }
        }
        public static void W(string tag, string msg)
        {
            try
            {
                // The lock keeps entries appended from the poll thread, ack tasks and UI thread
                // apart, so lines from different threads do not interleave.
                lock (Gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.AppendAllText(FilePath,
                        string.Format("[{0:yyyy-MM-dd HH:mm:ss}] [{1}] {2}\r\n", DateTime.Now, tag, msg), new UTF8Encoding(false));
                }
            }
            catch { }
        }
        public static void Crash(string where, Exception ex)
        {
            W("CRASH", where + " >>> " + (ex == null ? "(null)" : ex.ToString()));
        }
    }

    // ---------------- HTTP ----------------
    internal static class Net
    {
        private static HttpWebRequest Make(string url, int timeoutMs)
        {
            var r = (HttpWebRequest)WebRequest.Create(url);
            // A null proxy sends requests directly and skips detection of the system proxy.
            r.Proxy = null;
            r.Timeout = timeoutMs;
            // ReadWriteTimeout also limits the reading of the request and response streams, so a
            // stalled body cannot hang longer than the connect timeout.
            r.ReadWriteTimeout = timeoutMs;
            r.UserAgent = "TalnoVelExe/1.0";
            // KeepAlive is off, so each request opens and closes its own connection.
            r.KeepAlive = false;
            return r;
        }
        public static string Get(string url)
        {
            var r = Make(url, 8000);
            using (var resp = (HttpWebResponse)r.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }
        public static string Post(string url, string json)
        {
            var r = Make(url, 8000);
            r.Method = "POST";
            r.ContentType = "application/json";
            var body = Encoding.UTF8.GetBytes(json ?? "");
            // ContentLength is the byte count of the UTF-8 body, not the character count, so
            // non-ASCII names are sized correctly.
            r.ContentLength = body.Length;
            using (var st = r.GetRequestStream()) st.Write(body, 0, body.Length);
            using (var resp = (HttpWebResponse)r.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }
        public static Dictionary<string, object> Parse(string json)
        {
            // Null or empty text gives an empty dictionary, so callers can use TryGetValue without
            // a null check; JSON that is not valid still throws.
            if (string.IsNullOrEmpty(json)) return new Dictionary<string, object>();
            var ser = new JavaScriptSerializer();
            return ser.Deserialize<Dictionary<string, object>>(json) ?? new Dictionary<string, object>();
        }
        public static string Str(Dictionary<string, object> d, string k)
        {
            // Returns "" for a null dictionary, a missing key or a null value, so callers can test
            // .Length without a null check.
            object v; return d != null && d.TryGetValue(k, out v) && v != null ? v.ToString() : "";
        }
    }

    // ---------------- Polling ----------------
    internal class CallInfo
    {
        public string Id;
        public string Teacher;
        public string Student;
    }

    internal class Poller
    {
        /// <summary>
        /// Auto-reset, so each Set wakes the loop for just one early poll.
        /// </summary>
        private readonly AutoResetEvent _trigger = new AutoResetEvent(false);
        /// <summary>
        /// Volatile, because Stop writes it on another thread while Run reads it in its loop.
        /// </summary>
        private volatile bool _stop;
        /// <summary>
        /// The id of the call last passed to NewCall; "" means no call is being shown.
        /// </summary>
        private string _lastId = "";
        public event Action<CallInfo> NewCall;
        public event Action CallGone;

        public void TriggerNow() { _trigger.Set(); }
        /// <summary>
        /// Setting the event after the flag wakes a waiting Run right away, so it returns without
        /// waiting out the 3-second interval.
        /// </summary>
        public void Stop() { _stop = true; _trigger.Set(); }

        public void Run()
        {
            bool healthy = true;
            while (!_stop)
            {
                // Waits up to 3 seconds or until TriggerNow/Stop, so even the first poll happens
                // only after a trigger or a full interval.
                _trigger.WaitOne(3000);
                if (_stop) return;
                try
                {
                    string url = Cfg.Server.TrimEnd('/') + "/api/client/poll_all?key="
                        + Uri.EscapeDataString(Cfg.ClientKey) + "&t=" + Environment.TickCount;
                    var d = Net.Parse(Net.Get(url));
                    // healthy logs only the change between failing and recovered, so an outage
                    // writes one line and not one every 3 seconds.
                    if (!healthy) { Log.W("poll", "服务器连接已恢复"); healthy = true; }

                    var list = new List<CallInfo>();
                    object arr;
                    if (d.TryGetValue("calls", out arr) && arr is System.Collections.IEnumerable)
                    {
                        foreach (var o in (arr as System.Collections.IEnumerable))
                        {
                            // Each entry is cast to a dictionary, because JavaScriptSerializer
                            // turns JSON objects into Dictionary<string, object>.
                            var it = (Dictionary<string, object>)o;
                            list.Add(new CallInfo
                            {
                                Id = Net.Str(it, "id"),
                                Teacher = Net.Str(it, "teacher"),
                                Student = Net.Str(it, "student")
                            });
                        }
                    }
                    // The first entry in the server's list is the call to show next.
                    var current = list.Count > 0 ? list[0] : null;
                    bool currentStillThere = list.Exists(c => c.Id == _lastId);
                    // The list is compared with _lastId. For example, with nothing shown and list
                    // [A,B], A is fired; while A stays listed nothing happens; when the list
                    // becomes [B], B is fired; when it becomes empty, CallGone is raised and
                    // _lastId is reset.
                    if (_lastId.Length == 0)
                    {
                        if (current != null) Fire(current);
                    }
                    else if (!currentStillThere)
                    {
                        if (current != null)
                        {
                            Log.W("poll", "当前呼叫已结束，切换到下一条: " + current.Student);
                            Fire(current);
                        }
                        else
                        {
                            Log.W("poll", "全部呼叫已结束");
                            _lastId = "";
                            // The handler is copied to a local so that unsubscribing between the
                            // null check and the call cannot cause a null invocation.
                            var g = CallGone;
                            if (g != null) g();
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (healthy) { Log.W("poll", "连接失败: " + ex.Message); healthy = false; }
                }
            }
        }
        /// <summary>
        /// Events are raised on the polling thread, not the UI thread.
        /// </summary>
        private void Fire(CallInfo c)
        {
            // _lastId is set before the handler runs, so the next poll compares against this call
            // even if the handler throws.
            _lastId = c.Id;
            Log.W("poll", "显示呼叫: " + c.Teacher + " -> " + c.Student);
            var handler = NewCall; if (handler != null) handler(c);
        }
        public void Ack(string callId)
        {
            // The POST runs on a worker task so closing the window never waits for the network;
            // the result is only logged and never retried.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    string url = Cfg.Server.TrimEnd('/') + "/api/client/ack";
                    var ser = new JavaScriptSerializer();
                    string body = ser.Serialize(new Dictionary<string, object>
                    {
                        { "key", Cfg.ClientKey }, { "callId", callId }
                    });
                    Net.Post(url, body);
                    Log.W("ack", "已确认呼叫 " + callId);
                }
                catch (Exception ex) { Log.W("ack", "确认失败: " + ex.Message); }
            });
        }
    }

    // ---------------- Full-screen call ----------------
    internal class CallForm : Form
    {
        private readonly Label _lblTop;
        private readonly Label _lblName;
        private readonly Label _lblCredit;
        private readonly Button _btnClose;
        /// <summary>
        /// Re-asserts TopMost every 900 ms while a call is shown, so the window stays in front when
        /// other windows claim the top.
        /// </summary>
        private readonly System.Windows.Forms.Timer _topTimer;
        private readonly Poller _poller;
        private CallInfo _call;
        /// <summary>
        /// Set once the call has been acknowledged, so closing the window acknowledges at most once
        /// per call.
        /// </summary>
        private bool _acked;

        public CallForm(Poller poller)
        {
            _topTimer = new System.Windows.Forms.Timer();
            _poller = poller;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            // The window covers only the primary screen's bounds, not the other monitors.
            Bounds = Screen.PrimaryScreen.Bounds;
            TopMost = true;
            ShowInTaskbar = false;
            KeyPreview = true;
            BackColor = Theme.Night;
            DoubleBuffered = true;

            _lblTop = new Label
            {
                Dock = DockStyle.Top, Height = 170,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Theme.Amber, BackColor = Theme.Night
            };
            var line = new Panel { Dock = DockStyle.Top, Height = 2, BackColor = Color.FromArgb(70, Theme.Amber) };
            _lblCredit = new Label
            {
                Dock = DockStyle.Bottom, Height = 46,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "由青禾软件设计制作",
                ForeColor = Color.FromArgb(150, 168, 178),
                BackColor = Theme.Night,
                Font = Theme.Body(10.5f)
            };
            _btnClose = new Button
            {
                Dock = DockStyle.Bottom, Height = 130,
                Text = "关 闭 内 容",
                FlatStyle = FlatStyle.Flat,
                BackColor = Theme.Seal, ForeColor = Theme.PaperText,
                TabStop = false,
                Cursor = Cursors.Hand
            };
            _btnClose.FlatAppearance.BorderSize = 0;
            _btnClose.Click += (s, e) => Close();
            _lblName = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Theme.PaperText,
                BackColor = Theme.Night
            };
            // Docking is laid out in reverse order of adding, so the header and divider claim the
            // top, the credit line and then the button claim the bottom, and the name label, added
            // first, fills what is left.
            Controls.Add(_lblName);
            Controls.Add(_btnClose);
            Controls.Add(_lblCredit);
            Controls.Add(line);
            Controls.Add(_lblTop);
            FormClosing += (s, e) =>
            {
                // Closing the window is what acknowledges the call to the server, whether by
                // button or any other way of closing.
                if (!_acked && _call != null) { _acked = true; _poller.Ack(_call.Id); }
                _topTimer.Stop();
            };
            _topTimer.Interval = 900;
            _topTimer.Tick += (s, e) => { TopMost = true; };
            // Fonts are recomputed on resize because the name size depends on the client area.
            Resize += (s, e) => ApplyFonts();
        }

        private void ApplyFonts()
        {
            try
            {
                SetFont(_lblTop, Theme.Disp(34f));
                string nm = _call != null ? _call.Student : "";
                // Length is at least 1, so an empty name does not divide by zero.
                int len = Math.Max(nm.Length, 1);
                float byH = ClientSize.Height / 4.2f;
                float byW = ClientSize.Width / (len * 1.15f);
                // The size is the smaller of a height limit and a width limit, but never below 40
                // px. For example, 1920×1080 with a 3-character name gives byH≈257 and byW≈557, so
                // 257; a 10-character name gives byW≈167.
                float size = Math.Max(40, Math.Min(byH, byW));
                SetFont(_lblName, new Font(Theme.KaiFamily(), size, FontStyle.Bold, GraphicsUnit.Pixel));
                SetFont(_btnClose, Theme.Disp(20f));
            }
            catch (Exception ex) { Log.W("callform", "字体设置失败: " + ex.Message); }
        }
        /// <summary>
        /// Controls do not dispose a font they are given, so the old one is disposed here once it
        /// has been replaced, unless it is the shared default font the control inherited.
        /// </summary>
        private static void SetFont(Control c, Font f)
        {
            var old = c.Font;
            c.Font = f;
            // The default font is shared by all controls and must not be disposed; any other font
            // the control held is disposed here.
            if (old != null && old != Control.DefaultFont) old.Dispose();
        }

        public void ShowCall(CallInfo c)
        {
            // Showing a new call resets _acked, so closing the window acknowledges this call even
            // if an earlier one was already acknowledged.
            _call = c;
            _acked = false;
            string who = c.Teacher;
            // The teacher suffix is added only to a non-empty name that does not already end with
            // it, so an empty teacher gives the message with no name.
            if (!who.EndsWith("老师", StringComparison.Ordinal) && who.Length > 0) who += " 老师";
            _lblTop.Text = who + "让你去办公室";
            _lblName.Text = c.Student;
            ApplyFonts();
            // Show is called only when the form is hidden; an open window is updated in place and
            // brought to the front again.
            if (!Visible) Show();
            TopMost = true;
            Activate();
            _topTimer.Start();
            Log.W("callform", "全屏显示呼叫: " + c.Teacher + " -> " + c.Student);
        }
    }

    // ---------------- Logs viewer (server broadcast log) ----------------
    internal class LogsForm : Form
    {
        private readonly TextBox _txt;
        private readonly Label _note;
        public LogsForm()
        {
            Text = "广播记录 · 青禾呼叫台";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(820, 620);
            MinimizeBox = false; MaximizeBox = false;
            BackColor = Theme.Paper;
            var header = new Panel { Dock = DockStyle.Top, Height = 78, BackColor = Theme.Paper };
            // Seal bar + serif title.
            var bar = new Label { Left = 24, Top = 26, Width = 14, Height = 14, BackColor = Theme.Seal };
            var t = new Label { Left = 48, Top = 14, AutoSize = true, Text = "广播记录", ForeColor = Theme.Ink, Font = Theme.Disp(16f) };
            _note = new Label { Left = 50, Top = 48, AutoSize = true, Text = "来自服务器的最近呼叫记录（含全部学生）", ForeColor = Theme.Ink2, Font = Theme.Body(9f) };
            var btn = Theme.SealButton("刷 新", 96, 38);
            btn.Left = 700; btn.Top = 20;
            btn.Click += (s, e) => LoadLogs();
            header.Controls.Add(bar); header.Controls.Add(t); header.Controls.Add(_note); header.Controls.Add(btn);
            // Keeps the refresh button 24px from the header's right edge as the window is resized.
            header.Resize += (s, e) => { btn.Left = header.Width - 96 - 24; };
            var card = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Line, Padding = new Padding(20, 6, 20, 20) };
            var inner = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(251, 252, 251) };
            _txt = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(251, 252, 251), ForeColor = Theme.Ink, BorderStyle = BorderStyle.None, Font = Theme.Body(10f), WordWrap = false };
            inner.Controls.Add(_txt);
            card.Controls.Add(inner);
            // The header is added last, so it docks to the top first and the card fills the rest.
            Controls.Add(card); Controls.Add(header);
            Load += (s, e) => LoadLogs();
        }
        private void LoadLogs()
        {
            try
            {
                // The text is assigned before the request, and the request itself runs on the UI
                // thread.
                _txt.Text = "正在从服务器获取…";
                // Asks for at most 300 entries, using the same client key as the poller.
                string url = Cfg.Server.TrimEnd('/') + "/api/logs?key=" + Uri.EscapeDataString(Cfg.ClientKey) + "&limit=300";
                var d = Net.Parse(Net.Get(url));
                object arr;
                var sb = new StringBuilder();
                int count = 0;
                if (d.TryGetValue("logs", out arr) && arr is System.Collections.IEnumerable)
                {
                    foreach (var o in (arr as System.Collections.IEnumerable))
                    {
                        var it = (Dictionary<string, object>)o;
                        string tp = Net.Str(it, "type");
                        // Entries of type error or system are skipped and not counted, so the
                        // total counts only the lines shown.
                        if (tp == "error" || tp == "system") continue; // teachers don't need maintenance noise here
                        string teacher = Net.Str(it, "teacher");
                        string student = Net.Str(it, "student");
                        string detail = Net.Str(it, "detail");
                        // Uses the same teacher suffix rule as CallForm.ShowCall, so names look
                        // the same in both places.
                        if (teacher.Length > 0 && !teacher.EndsWith("老师", StringComparison.Ordinal)) teacher += " 老师";
                        string label;
                        if (tp == "call") label = "呼叫 · " + teacher + " → " + student + "（等待确认）";
                        else if (tp == "acked") label = "已确认 · " + teacher + " → " + student;
                        else if (tp == "replaced") label = "已取消 · " + teacher + " → " + student;
                        else if (tp == "login") label = "登录 · 教师进入呼叫台";
                        else if (tp == "login_fail") label = "登录 · 密码错误尝试";
                        else if (tp == "manage") label = "名单 · " + detail;
                        else label = tp;
                        sb.Append("[").Append(Net.Str(it, "time")).Append("]  ").AppendLine(label);
                        count++;
                    }
                }
                _txt.Text = count == 0 ? "（暂无呼叫记录）" : sb.ToString();
                // The note under the title shows how many lines were listed after filtering, not
                // how many the server returned.
                _note.Text = "共 " + count + " 条 · 点击右上角刷新";
            }
            catch (Exception ex)
            {
                // On failure the error message replaces the log text, and the note keeps its
                // previous count.
                _txt.Text = "获取失败：" + ex.Message + "\r\n\r\n请检查网络连接。";
                Log.W("logsform", ex.Message);
            }
        }
    }

}
