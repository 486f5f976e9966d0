/*
 * Speaks text with Edge's Natural neural voices by running a headless Edge on a private profile,
 * loading a generated page, and calling its speak and stopSpeak functions through the DevTools
 * protocol over one WebSocket. Say retries Speak once; Speak holds the lock `one` while Ensure
 * reuses or launches a session, then parses the page's "ok|startMs|voiceName" reply into
 * LastStartMs and LastVoice. Launch reads the debugging port from DevToolsActivePort, finds the
 * page's socket in /json/list and waits for voices to load. Cancel skips the lock and sends
 * stopSpeak on the same socket. A 30-second timer closes Edge after KeepWarm of idleness, and a
 * job object ties Edge to this process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Miqat
{
    // وضع الذكاء الاصطناعي (الأصوات العصبية): نطق بأصوات Natural التي يوفّرها الإيدج.
    // نشغّل إيدج بلا واجهة ونرسل إليه أوامر النطق عبر بروتوكول التصحيح.
    public static class EdgeVoice
    {
        // صفحة النطق تبقى الإيدج حيّة بينها والأوامر تأتي من CDP
        const string Page =
            "<!doctype html><meta charset=\"utf-8\"><script>" +
            "var pending=null;" +
            "function stopSpeak(){if(pending)pending('error canceled');speechSynthesis.cancel();return 'stopped'}" +
            "function speak(o){return new Promise(function(done){stopSpeak();" +
            "var t0=Date.now(),over=false,tries=0,started=0;" +
            "function end(r){if(over)return;over=true;if(pending===end)pending=null;done(r)}" +
            "pending=end;(function go(){if(over)return;" +
            "var v=speechSynthesis.getVoices().find(function(x){return x.lang===o.lang&&/Natural/i.test(x.name)&&new RegExp(o.match,'i').test(x.name)});" +
            "if(!v){if(++tries>40)return end('no voice');return setTimeout(go,150)}" +
            "var u=new SpeechSynthesisUtterance(o.text);u.voice=v;u.lang=v.lang;u.volume=o.volume;u.rate=o.rate;" +
            "u.onstart=function(){started=Date.now()-t0};" +
            "u.onend=function(){end('ok|'+started+'|'+v.name)};" +
            "u.onerror=function(e){if(e.error==='synthesis-failed'&&!o.retried){o.retried=true;speechSynthesis.cancel();return setTimeout(go,500)}end('error '+e.error)};" +
            "setTimeout(function(){if(!started)end('no sound')},7000);setTimeout(function(){end('too long')},25000);speechSynthesis.speak(u)})()" +
            "})}</script>";

        /// <summary>
        /// One running Edge and its page connection. SendLock lets Cancel send while Speak is
        /// waiting inside Evaluate without the two writes interleaving, and NextId gives each
        /// command the id its reply is matched by.
        /// </summary>
        sealed class Session
        {
            public readonly object SendLock = new object();
            public Process Process;
            public IntPtr Job;
            public ClientWebSocket Socket;
            public int NextId;
        }

        /// <summary>
        /// Serialises Speak, Warm and idle closing; Warm and CloseIfIdle use TryEnter, so they give
        /// up rather than wait behind a speech.
        /// </summary>
        static readonly object one = new object();
        /// <summary>
        /// Replaced only through Close's Interlocked.Exchange, so Cancel can read it without taking
        /// `one`.
        /// </summary>
        static Session session;
        /// <summary>
        /// Read only in Launch, so a change takes effect on the next Edge start.
        /// </summary>
        public static bool Mute;
        // إغلاق الإيدج بعد هذه المدة من الخمول
        public static TimeSpan KeepWarm = TimeSpan.FromMinutes(3);
        // أعلام إضافية لسطر أوامر الإيدج عند الاختبار
        public static string TestArgs = "";
        /// <summary>
        /// True only while a speak call is awaited; volatile because Cancel reads it from another
        /// thread.
        /// </summary>
        static volatile bool speaking;
        /// <summary>
        /// Time the last Speak or Warm finished, measured against KeepWarm by CloseIfIdle.
        /// </summary>
        static DateTime used;
        /// <summary>
        /// Created by the first successful launch and kept for the life of the process; it ticks
        /// every 30 seconds.
        /// </summary>
        static System.Threading.Timer idle;
        /// <summary>
        /// Null after a success; otherwise the page's reason or "connection " plus an exception
        /// message, which Say inspects to decide on a retry.
        /// </summary>
        public static string LastError;
        public static string LastVoice;
        /// <summary>
        /// Milliseconds from the start of Speak to the page's onstart event, including any time
        /// spent launching Edge.
        /// </summary>
        public static int LastStartMs;

        public static string Exe
        {
            get
            {
                // First existing msedge.exe under Program Files (x86), Program Files, then local
                // app data; roots that are unset are skipped.
                foreach (var root in new[] {
                    Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
                    Environment.GetEnvironmentVariable("ProgramFiles"),
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) })
                {
                    if (string.IsNullOrEmpty(root)) continue;
                    var path = Path.Combine(root, @"Microsoft\Edge\Application\msedge.exe");
                    if (File.Exists(path)) return path;
                }
                // Last resort: the App Paths registry default value, used only if that file
                // exists; otherwise the result is null and Launch fails.
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe"))
                {
                    var path = key == null ? null : key.GetValue(null) as string;
                    return path != null && File.Exists(path) ? path : null;
                }
            }
        }

        /// <summary>
        /// Dedicated user-data folder; Stale finds leftover processes by this exact quoted path on
        /// their command line.
        /// </summary>
        static string Profile { get { return Path.Combine(Store.DataDir, "edge-voice"); } }

        /// <summary>
        /// Starts Edge in the background ahead of the first speech; the cancellation callback never
        /// cancels.
        /// </summary>
        public static void Warm()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Returns at once if a speech, another warm-up or an idle close already holds the
                // lock.
                if (!Monitor.TryEnter(one)) return;
                try { Ensure(delegate { return false; }); used = DateTime.UtcNow; }
                catch (Exception ex) { Store.Log("edge warm: " + ex.Message); }
                finally { Monitor.Exit(one); }
            });
        }

        // إعادة واحدة عند فشل العصب أو انقطاع الاتصال، لا عندما تُلغى الجولة
        public static bool Say(OnlineVoice voice, string text, double volume, double rate, Func<bool> cancelled)
        {
            // At most two attempts. Example: the first returns "error synthesis-failed", so after
            // 500 ms a second runs; if it also fails, false. "no voice", "no sound" or "too long"
            // end after one attempt, and so does any failure once cancelled() is true.
            for (var attempt = 1; ; attempt++)
            {
                if (Speak(voice, text, volume, rate, cancelled)) return true;
                if (attempt >= 2 || cancelled() || LastError == null || !(LastError.Contains("synthesis-failed") || LastError.Contains("connection"))) return false;
                Thread.Sleep(500);
            }
        }

        static bool Speak(OnlineVoice voice, string text, double volume, double rate, Func<bool> cancelled)
        {
            lock (one)
            {
                // Checked before Ensure so a cancelled round never launches Edge.
                if (cancelled()) return false;
                var sw = Stopwatch.StartNew();
                try
                {
                    var s = Ensure(cancelled);
                    if (cancelled()) return false;
                    // Near zero when the session is reused; the whole launch time when Ensure had
                    // to start Edge.
                    var delay = (int)sw.ElapsedMilliseconds;
                    var order = new Dictionary<string, object>
                    {
                        { "text", text }, { "lang", voice.Lang }, { "match", voice.Match },
                        { "volume", volume }, { "rate", rate }
                    };
                    // Set before sending so Cancel knows a speak call is in flight and sends
                    // stopSpeak.
                    speaking = true;
                    // JS يعيد السبب والتباطؤ والصوت المستخدم، ومهلة الصوت سبع ثوان
                    var answer = Evaluate(s, "speak(" + new JavaScriptSerializer().Serialize(order) + ")", 30);
                    var parts = answer.Split('|');
                    // Example: reply "ok|420|name" after a delay of 1800 gives LastStartMs 2220.
                    // Anything else, including "error canceled" from stopSpeak, is a failure.
                    if (parts.Length != 3 || parts[0] != "ok")
                    {
                        LastError = answer;
                        // Failures caused by cancelling are kept in LastError but not logged.
                        if (!cancelled()) Store.Log("edge voice " + voice.Id + ": " + answer);
                        // No matching voice after the page's polling: the session is dropped so
                        // the next Speak starts a fresh Edge instead of reusing this one.
                        if (answer == "no voice") Close();
                        return false;
                    }
                    LastStartMs = delay + int.Parse(parts[1]);
                    LastVoice = parts[2];
                    LastError = null;
                    return true;
                }
                catch (Exception ex)
                {
                    // انقطاع الاتصال: نغلق الجلسة لتُفتح من جديد
                    LastError = "connection " + ex.Message;
                    // Covers socket errors, timeouts and launch failures; the "connection" prefix
                    // lets Say retry once unless the round was cancelled.
                    if (!cancelled()) Store.Log("edge voice: " + ex.Message);
                    // Drops the broken session so the next Ensure launches anew.
                    Close();
                    return false;
                }
                finally { speaking = false; used = DateTime.UtcNow; }
            }
        }

        // إلغاء فوري: يقطع JS والصوت عبر الاتصال نفسه من دون انتظار قفل النطق
        public static void Cancel()
        {
            // stopSpeak resolves the page's pending speak with "error canceled", so Speak's
            // Evaluate returns and releases `one` without Cancel ever waiting on it.
            var s = session;
            if (s == null || !speaking) return;
            // Sent from the thread pool so the caller never blocks on the five-second send.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { Send(s, "stopSpeak()"); }
                catch (Exception ex) { Store.Log("edge cancel: " + ex.Message); }
            });
        }

        static Session Ensure(Func<bool> cancelled)
        {
            var s = session;
            // An open socket is reused as is; any other state rebuilds the session.
            if (s != null && s.Socket.State == WebSocketState.Open) return s;
            Close();
            // Kills Edge processes still using our profile so the new Edge does not find the
            // folder in use.
            KillStale();
            try { return session = Launch(cancelled); }
            catch (Exception ex)
            {
                // إقلاع صعب: إعادة واحدة بعد التنظيف ثم استسلام. الإلغاء لا يُعتبر فشلًا
                if (cancelled()) throw;
                Store.Log("edge start: " + ex.Message + " (تنظيف وإعادة)");
                KillStale();
                return session = Launch(cancelled);
            }
        }

        static Session Launch(Func<bool> cancelled)
        {
            var exe = Exe;
            if (exe == null) throw new Exception("إيدج غير موجود");
            // The page is rewritten on every launch, without a byte-order mark, so it always
            // matches Page.
            Directory.CreateDirectory(Profile);
            var page = Path.Combine(Profile, "speak.html");
            File.WriteAllText(page, Page, new UTF8Encoding(false));
            var markFile = Path.Combine(Profile, "DevToolsActivePort");
            // Removed so a file left by an earlier Edge is not read as the new port.
            if (File.Exists(markFile)) File.Delete(markFile);
            // تشغيل الصوت بلا نقرة من المستخدم، ومنفذ تصحيح يختاره النظام
            var start = new ProcessStartInfo(exe,
                "--headless=new --disable-gpu --no-first-run --no-default-browser-check --disable-extensions " +
                "--autoplay-policy=no-user-gesture-required --edge-skip-compat-layer-relaunch " + (Mute ? "--mute-audio " : "") + TestArgs + "--remote-debugging-port=0 " +
                "--user-data-dir=\"" + Profile + "\" \"" + new Uri(page).AbsoluteUri + "\"");
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            // طبقة التوافق الموروثة لا تنتقل إلى الإيدج
            start.EnvironmentVariables.Remove("__COMPAT_LAYER");
            var s = new Session();
            try
            {
                s.Process = Process.Start(start);
                // Joined to the job right after start so Edge dies with this process even if the
                // launch goes no further.
                s.Job = CreateKillJob(s.Process);
                int port = 0;
                // Polls up to 100 times, 100 ms apart, about 10 seconds; at least two lines are
                // required so a half-written file is not parsed, and IO errors while Edge writes
                // it are ignored.
                for (var i = 0; i < 100 && port == 0; i++)
                {
                    Thread.Sleep(100);
                    if (cancelled()) throw new OperationCanceledException();
                    try
                    {
                        if (File.Exists(markFile))
                        {
                            var lines = File.ReadAllLines(markFile);
                            if (lines.Length > 1) port = int.Parse(lines[0].Trim());
                        }
                    }
                    catch (IOException) { }
                }
                if (port == 0) throw new Exception("إيدج ما استجاب");
                string pageSocket = null;
                // Up to 50 listings about 100 ms apart until a page target whose URL ends in
                // speak.html appears.
                for (var i = 0; i < 50 && pageSocket == null; i++)
                {
                    var listing = Encoding.UTF8.GetString(MapView.Download("http://127.0.0.1:" + port + "/json/list"));
                    foreach (Dictionary<string, object> entry in (object[])new JavaScriptSerializer().DeserializeObject(listing))
                        if ((string)entry["type"] == "page" && ((string)entry["url"]).EndsWith("speak.html", StringComparison.OrdinalIgnoreCase))
                            pageSocket = (string)entry["webSocketDebuggerUrl"];
                    if (pageSocket == null) Thread.Sleep(100);
                }
                if (pageSocket == null) throw new Exception("صفحة النطق ما انفتحت");
                s.Socket = new ClientWebSocket();
                using (var connecting = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
                    s.Socket.ConnectAsync(new Uri(pageSocket), connecting.Token).GetAwaiter().GetResult();
                // Waits until speak is defined and either more than 40 voices are listed or 30
                // polls (about 3 seconds) pass, within 12 seconds.
                Evaluate(s, "new Promise(function(ok){var n=0;(function c(){if(window.speak&&(speechSynthesis.getVoices().length>40||++n>30))return ok('ready');setTimeout(c,100)})()})", 12);
                // Created only once; later launches keep the same timer.
                if (idle == null) idle = new System.Threading.Timer(delegate { CloseIfIdle(); }, null, 30000, 30000);
                return s;
            }
            catch { Dispose(s); throw; }
        }

        /// <summary>
        /// Builds a Runtime.evaluate command with awaitPromise and returnByValue, so the promise's
        /// final string comes back as a plain value, plus userGesture; it returns the id used to
        /// find the reply.
        /// </summary>
        static int Send(Session s, string expression)
        {
            lock (s.SendLock)
            {
                var id = ++s.NextId;
                var order = new Dictionary<string, object>
                {
                    { "id", id }, { "method", "Runtime.evaluate" },
                    { "params", new Dictionary<string, object> { { "expression", expression }, { "awaitPromise", true }, { "returnByValue", true }, { "userGesture", true } } }
                };
                using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                    s.Socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(order))), WebSocketMessageType.Text, true, cancel.Token).GetAwaiter().GetResult();
                return id;
            }
        }

        static string Evaluate(Session s, string expression, int seconds)
        {
            var id = Send(s, expression);
            // Receives into a 16 KB buffer and gathers fragments in a MemoryStream; the seconds
            // limit covers the whole wait, including skipped messages.
            var buffer = new byte[16 * 1024];
            using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(seconds)))
                for (;;)
                {
                    using (var wire = new MemoryStream())
                    {
                        WebSocketReceiveResult part;
                        // الرسالة قد تصل على عدة أجزاء
                        do
                        {
                            part = s.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel.Token).GetAwaiter().GetResult();
                            if (part.MessageType == WebSocketMessageType.Close) throw new Exception("انقطع الاتصال");
                            wire.Write(buffer, 0, part.Count);
                        } while (!part.EndOfMessage);
                        var reply = Encoding.UTF8.GetString(wire.ToArray());
                        // الرسائل التي ليست ردًّا على هذا الطلب تُتجاوز
                        if (!System.Text.RegularExpressions.Regex.IsMatch(reply, "^\\{\"id\":" + id + "[,}]")) continue;
                        return Value(reply);
                    }
                }
        }

        // قيمة الإجابة: { "result": { "result": { "value": ... } } }
        static string Value(string reply)
        {
            // When the reply lacks a string value, for example when evaluation threw, the raw
            // reply is returned and Speak treats it as an error text.
            var answer = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(reply);
            object node, value;
            if (answer.TryGetValue("result", out node) && ((Dictionary<string, object>)node).TryGetValue("result", out node) && ((Dictionary<string, object>)node).TryGetValue("value", out value) && value is string)
                return (string)value;
            return reply;
        }

        static void CloseIfIdle()
        {
            // Skipped when there is no session, the last use is newer than KeepWarm, or a speech
            // holds the lock.
            if (session == null || DateTime.UtcNow - used < KeepWarm || !Monitor.TryEnter(one)) return;
            try { Close(); }
            finally { Monitor.Exit(one); }
        }

        public static void Close()
        {
            // The exchange lets only one caller get the session, so it is disposed once even if
            // Close runs on two threads.
            var s = Interlocked.Exchange(ref session, null);
            if (s != null) Dispose(s);
        }

        /// <summary>
        /// Asks Edge to close via Browser.close with an id whose reply is never read, waits up to
        /// 1.5 seconds, then closes the job handle and kills the process if it is still running;
        /// errors are logged, not thrown.
        /// </summary>
        static void Dispose(Session s)
        {
            try
            {
                if (s.Socket != null && s.Socket.State == WebSocketState.Open)
                    using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                        s.Socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("{\"id\":999999,\"method\":\"Browser.close\"}")), WebSocketMessageType.Text, true, cancel.Token).GetAwaiter().GetResult();
                if (s.Process != null) s.Process.WaitForExit(1500);
            }
            catch (Exception ex) { Store.Log("edge close: " + ex.Message); }
            if (s.Job != IntPtr.Zero) CloseHandle(s.Job);
            try { if (s.Process != null && !s.Process.HasExited) s.Process.Kill(); }
            catch (Exception ex) { Store.Log("edge kill: " + ex.Message); }
            if (s.Socket != null) s.Socket.Dispose();
            if (s.Process != null) s.Process.Dispose();
        }

        // بقايا مجلد بروفايلنا فقط: المتصفحات الأخرى وعمليات التطبيق تبقى بعيدة
        public static List<int> Stale()
        {
            var ids = new List<int>();
            // Must match the exact quoted form Launch writes; compared case-insensitively.
            var marker = "--user-data-dir=\"" + Profile + "\"";
            using (var search = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'msedge.exe'"))
            using (var results = search.Get())
                foreach (ManagementObject p in results)
                {
                    var line = p["CommandLine"] as string;
                    if (line != null && line.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0) ids.Add(Convert.ToInt32(p["ProcessId"]));
                }
            return ids;
        }

        public static void KillStale()
        {
            try
            {
                // ArgumentException from GetProcessById means the process has already exited.
                foreach (var id in Stale())
                    try { using (var p = Process.GetProcessById(id)) { p.Kill(); p.WaitForExit(2000); } }
                    catch (ArgumentException) { }
                    catch (Exception ex) { Store.Log("edge stale " + id + ": " + ex.Message); }
            }
            catch (Exception ex) { Store.Log("edge stale: " + ex.Message); }
        }

        // الجوب يقتل الإيدج إن مات Miqat: لا بقايا إيدج حتى عند الانهيار
        static IntPtr CreateKillJob(Process p)
        {
            // Returns IntPtr.Zero when the job cannot be created, configured or assigned; Dispose
            // skips closing a zero handle.
            var job = CreateJobObject(IntPtr.Zero, null);
            if (job == IntPtr.Zero) return job;
            var limits = new ExtendedLimits();
            limits.Basic.LimitFlags = 0x2000;
            // The whole ExtendedLimits record and its marshalled size are passed, so field order
            // and widths must follow the native layout.
            if (SetInformationJobObject(job, 9, ref limits, Marshal.SizeOf(typeof(ExtendedLimits))) && AssignProcessToJobObject(job, p.Handle)) return job;
            Store.Log("edge job: " + Marshal.GetLastWin32Error());
            CloseHandle(job);
            return IntPtr.Zero;
        }

        /// <summary>
        /// UIntPtr fields are pointer-sized, so the marshalled layout fits both 32-bit and 64-bit
        /// processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct BasicLimits
        {
            public long PerProcessUserTime, PerJobUserTime;
            public uint LimitFlags;
            public UIntPtr MinimumWorkingSet, MaximumWorkingSet;
            public uint ActiveProcessLimit;
            public UIntPtr Affinity;
            public uint PriorityClass, SchedulingClass;
        }
        [StructLayout(LayoutKind.Sequential)]
        struct ExtendedLimits
        {
            public BasicLimits Basic;
            public ulong ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes;
            public UIntPtr ProcessMemory, JobMemory, PeakProcessMemory, PeakJobMemory;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateJobObject(IntPtr attributes, string name);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetInformationJobObject(IntPtr job, int kind, ref ExtendedLimits info, int size);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);
    }
}
