/*
 * xUnit tests that drive the client's polling, call window, log viewer, password prompt, settings
 * and tray autostart menu against local HTTP endpoints. A CallServer fixture starts one Python
 * stub server on a loopback port for the whole class and points the per-user settings folder at a
 * fresh temporary directory. Each test sets the static Cfg.Server before building the object under
 * test, because Cfg is shared state across all tests. Helpers post to the stub to create or cancel
 * calls, and walk a form's control tree to read the texts it shows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace TalnoVel.Tests
{
    /// <summary>stubs/callserver.py on a free port of 127.0.0.1, and a temporary settings folder.</summary>
    public class CallServer : IDisposable
    {
        /// <summary>
        /// Base address of the stub, with no trailing slash, so paths such as "/api/call" are
        /// appended directly.
        /// </summary>
        public readonly string Url;
        private readonly Process _py;

        public CallServer()
        {
            // Mono takes the application data folder from XDG_CONFIG_HOME; set before Cfg is first used.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
                Path.Combine(Path.GetTempPath(), "talnovel-tests-" + Guid.NewGuid().ToString("N")));
            // Climbs from the test binary's folder until it finds a folder holding
            // stubs/callserver.py; TrimEnd lets GetDirectoryName drop a real level instead of only
            // the trailing slash, and past the root dir becomes null and Path.Combine throws.
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "callserver.py"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            int port = JobTests.FreePort();
            // The port reaches the script as its only argument after the quoted script path.
            _py = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs", "callserver.py") + "\" " + port) { UseShellExecute = false });
            Url = "http://127.0.0.1:" + port;
            // Waits up to 50 tries of 100 ms (about 5 s) until the port accepts a TCP connection;
            // if it never does, the constructor still returns and the first request of a test
            // fails instead.
            for (int i = 0; i < 50; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        /// <summary>
        /// xUnit disposes the fixture once, after every test in JobTests has run, which ends the
        /// Python process.
        /// </summary>
        public void Dispose() { _py.Kill(); }
    }

    /// <summary>
    /// IClassFixture gives every test in this class the same CallServer instance, so calls created
    /// by one test stay on the server for the next.
    /// </summary>
    public class JobTests : IClassFixture<CallServer>
    {
        private readonly CallServer _server;
        public JobTests(CallServer server) { _server = server; }

        internal static int FreePort()
        {
            // Port 0 makes the OS choose a free port; the listener is stopped at once so the
            // caller can bind it, though another process could take it in between.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private string Teacher(string path, string json)
        {
            // Posts the JSON body and returns the "id" field of the reply, which for /api/call is
            // the new call's id.
            return Net.Str(Net.Parse(Net.Post(_server.Url + path, json)), "id");
        }

        private static List<Control> All(Control c)
        {
            var l = new List<Control>();
            foreach (Control x in c.Controls) { l.Add(x); l.AddRange(All(x)); }
            return l;
        }

        private static string[] Texts(Control c) { return All(c).Select(x => x.Text).ToArray(); }

        [Fact]
        public void PollerShowsEachCallOnceAndEndsWithCallGone()
        {
            Cfg.Server = _server.Url;
            var poller = new Poller();
            var seen = new BlockingCollection<string>();
            poller.NewCall += c => seen.Add(c.Id + " " + c.Teacher + " " + c.Student);
            poller.CallGone += () => seen.Add("gone");
            new Thread(poller.Run) { IsBackground = true }.Start();
            // Takes the next event string, waiting up to ms milliseconds, or gives null on
            // timeout.
            Func<int, string> next = ms => { string s; return seen.TryTake(out s, ms) ? s : null; };
            try
            {
                // Each step waits 2 s, less than the 3 s pass, so only TriggerNow can make it in time.
                var a = Teacher("/api/call", "{\"teacher\":\"王\",\"student\":\"甲\"}");
                poller.TriggerNow();
                Assert.Equal(a + " 王 甲", next(2000));
                var b = Teacher("/api/call", "{\"teacher\":\"李\",\"student\":\"乙\"}");
                poller.TriggerNow();
                // While call a is still open, the new call b must not raise NewCall; the 1 s wait
                // with no event shows it stays queued.
                Assert.Null(next(1000));
                Teacher("/api/cancel", "{\"callId\":\"" + a + "\"}");
                poller.TriggerNow();
                // Cancelling a on the server lets the poller move on to b, with b's own teacher
                // and student.
                Assert.Equal(b + " 李 乙", next(2000));
                Teacher("/api/cancel", "{\"callId\":\"" + b + "\"}");
                poller.TriggerNow();
                Assert.Equal("gone", next(2000));
            }
            finally { poller.Stop(); }
        }

        [Fact]
        public void CallFormShowsTeacherAndStudentAndAcksOnClose()
        {
            // A disposed shared font makes Mono's Show spin for ever, so the form runs on its own
            // thread and a hang fails here.
            Exception err = null;
            // Exceptions on this thread would not reach xUnit, so they are kept in err and
            // rethrown on the test thread.
            var t = new Thread(() => { try { ShowCallAndClose(); } catch (Exception e) { err = e; } }) { IsBackground = true };
            t.Start();
            Assert.True(t.Join(30000), "ShowCall hung");
            // Capture().Throw() rethrows with the original stack trace instead of the one at this
            // line.
            if (err != null) ExceptionDispatchInfo.Capture(err).Throw();
        }

        private void ShowCallAndClose()
        {
            Cfg.Server = _server.Url;
            // A real call on the stub, so closing the form has a server-side call to acknowledge.
            var id = Teacher("/api/call", "{\"teacher\":\"张老师\",\"student\":\"丙\"}");
            var f = new CallForm(new Poller());
            f.ShowCall(new CallInfo { Id = "x", Teacher = "王", Student = "甲" });
            // A teacher name without the 老师 suffix is expected with " 老师" added; an empty name
            // gives the bare sentence, and "张老师" is not doubled.
            Assert.Contains("王 老师让你去办公室", Texts(f));
            Assert.Contains("甲", Texts(f));
            f.ShowCall(new CallInfo { Id = "y", Teacher = "", Student = "乙" });
            Assert.Contains("让你去办公室", Texts(f));
            f.ShowCall(new CallInfo { Id = id, Teacher = "张老师", Student = "丙" });
            Assert.Contains("张老师让你去办公室", Texts(f));
            Assert.Contains("丙", Texts(f));

            f.Close();
            var poll = _server.Url + "/api/client/poll_all?key=" + Cfg.ClientKey;
            // The acknowledgement may arrive after Close returns, so this polls the client list up
            // to 50 times 100 ms until the id is gone.
            for (int i = 0; i < 50 && Net.Get(poll).Contains("\"" + id + "\""); i++) Thread.Sleep(100);
            Assert.DoesNotContain("\"" + id + "\"", Net.Get(poll));
        }

        [Fact]
        public void LogsFormLabelsEntriesAndSkipsMaintenance()
        {
            int port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // Answers exactly one request, so each LogsForm in the first block may fetch only
            // once.
            listener.BeginGetContext(ar =>
            {
                var ctx = listener.EndGetContext(ar);
                // Written with single quotes for readability and turned into valid JSON by the
                // Replace.
                var body = Encoding.UTF8.GetBytes(("{'logs':[{'time':'1','type':'call','teacher':'王','student':'甲'},"
                    + "{'time':'2','type':'acked','teacher':'李老师','student':'乙'},{'time':'3','type':'replaced','teacher':'王','student':'丙'},"
                    + "{'time':'4','type':'error'},{'time':'5','type':'login'},{'time':'6','type':'login_fail'},{'time':'7','type':'system'},"
                    + "{'time':'8','type':'manage','detail':'新增 丁'},{'time':'9','type':'other'}]}").Replace('\'', '"'));
                // The status is 404 unless the form asked for /api/logs with the client key; the
                // body is written either way.
                ctx.Response.StatusCode = ctx.Request.Url.AbsolutePath == "/api/logs" && ctx.Request.QueryString["key"] == Cfg.ClientKey ? 200 : 404;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }, null);
            try
            {
                Cfg.Server = "http://127.0.0.1:" + port;
                using (var f = new LogsForm())
                {
                    f.Show();
                    var box = All(f).OfType<TextBox>().Single();
                    // Nine entries give seven lines: types error (time 4) and system (time 7) are
                    // dropped, and an unknown type shows only its name.
                    Assert.Equal(new[]
                    {
                        "[1]  呼叫 · 王 老师 → 甲（等待确认）", "[2]  已确认 · 李老师 → 乙", "[3]  已取消 · 王 老师 → 丙",
                        "[5]  登录 · 教师进入呼叫台", "[6]  登录 · 密码错误尝试", "[8]  名单 · 新增 丁", "[9]  other"
                    }, box.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
                    Assert.Contains("共 7 条 · 点击右上角刷新", Texts(f));
                }
            }
            finally { listener.Close(); }

            // A fresh free port with nothing listening, so the fetch fails and the box shows the
            // failure text.
            Cfg.Server = "http://127.0.0.1:" + FreePort();
            using (var f = new LogsForm())
            {
                f.Show();
                Assert.StartsWith("获取失败", All(f).OfType<TextBox>().Single().Text);
            }
        }

        [Fact]
        public void PasswordFormUnlocksOnlyWithPassword()
        {
            using (var f = new PasswordForm())
            {
                f.Show();
                var box = All(f).OfType<TextBox>().Single();
                var ok = All(f).OfType<Button>().Single(b => b.Text == "确认关闭");
                // The right password plus one extra character must be refused.
                box.Text = Cfg.Password + "x";
                ok.PerformClick();
                Assert.False(f.Unlocked);
                Assert.Contains("密码不正确", Texts(f));
                box.Text = Cfg.Password;
                ok.PerformClick();
                Assert.True(f.Unlocked);
            }
        }

        [Fact]
        public void SettingsKeepAutostartAndServerAndOnlyTakeABoolean()
        {
            // Saves known values, then changes them in memory, so only reading from disk can
            // restore them.
            Cfg.AutoStart = false;
            Cfg.Server = "http://127.0.0.1:1";
            Cfg.Save();
            Cfg.AutoStart = true;
            Cfg.Server = "";
            Cfg.Load();
            Assert.False(Cfg.AutoStart);
            Assert.Equal("http://127.0.0.1:1", Cfg.Server);

            // autostart as the string "true" rather than a JSON boolean must leave AutoStart false
            // after Load.
            File.WriteAllText(Path.Combine(Cfg.DataDir, "config.json"), "{\"autostart\":\"true\"}");
            Cfg.Load();
            Assert.False(Cfg.AutoStart);
        }

        [Fact]
        public void AutoStartMenuTogglesSavesAndSetsRunValue()
        {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // CreateSubKey opens the key or creates it; the user's existing value is kept to
            // restore later.
            var before = Registry.CurrentUser.CreateSubKey(run).GetValue("TalnoVel");
            try
            {
                // Nothing listens on this port, so the tray's poller reaches no server.
                Cfg.Server = "http://127.0.0.1:" + FreePort();
                Cfg.AutoStart = false;
                var tray = new TrayContext();
                var flags = BindingFlags.Instance | BindingFlags.NonPublic;
                ((Poller)typeof(TrayContext).GetField("_poller", flags).GetValue(tray)).Stop();
                var item = (ToolStripMenuItem)typeof(TrayContext).GetField("_miAuto", flags).GetValue(tray);

                // One click must both save AutoStart to disk, as seen through Load, and write the
                // quoted executable path as the Run value; the second click reverses both.
                item.PerformClick();
                Cfg.Load();
                Assert.True(Cfg.AutoStart);
                Assert.Equal("\"" + Application.ExecutablePath + "\"", Registry.CurrentUser.OpenSubKey(run).GetValue("TalnoVel"));
                item.PerformClick();
                Cfg.Load();
                Assert.False(Cfg.AutoStart);
                Assert.Null(Registry.CurrentUser.OpenSubKey(run).GetValue("TalnoVel"));
            }
            finally
            {
                // The Run key is the user's own (Mono keeps it under ~/.mono/registry): put back what was there.
                if (before != null) Registry.CurrentUser.CreateSubKey(run).SetValue("TalnoVel", before);
            }
        }
    }
}
