// Test helpers: SupportForms built as Program.Main builds them, against a relay stand-in, with the
// message loop pumped while waiting, and reflection to reach the form's private members.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Garlavex.Relay;

namespace Garlavex.Tests
{
    /// <summary>
    /// For each test: a relay stand-in, and the windows that Registered opens on it, all closed
    /// after the test.
    /// </summary>
    public abstract class RelayFixture
    {
        private protected RelayServer relay;
        readonly System.Collections.Generic.List<SupportForm> forms = new System.Collections.Generic.List<SupportForm>();

        [NUnit.Framework.SetUp]
        public void StartRelay() { relay = new RelayServer(0); }

        [NUnit.Framework.TearDown]
        public void CloseWindows() { foreach (var form in forms) Harness.Exit(form); forms.Clear(); relay.Dispose(); }

        private protected SupportForm Registered(bool network = false) { var form = Harness.Registered(relay, network); forms.Add(form); return form; }
    }

    /// <summary>
    /// Two registered windows for each test, the host and the viewer.
    /// </summary>
    public abstract class TwoWindows : RelayFixture
    {
        private protected SupportForm host, viewer;

        [NUnit.Framework.SetUp]
        public void OpenWindows() { host = Registered(); viewer = Registered(); }
    }

    static class Harness
    {
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        internal static string Url(RelayServer relay) { return "http://127.0.0.1:" + relay.Port; }

        /// <summary>
        /// With network set, the RelayApi still talks to the stand-in but the form acts as it does
        /// against the real relay: the local-test mode is off (remembered login, saved files), all
        /// but the update check.
        /// </summary>
        internal static SupportForm Open(RelayServer relay, bool network = false)
        {
            DirectRuntime.Register();
            var api = new RelayApi(new[] { "--local", Url(relay) });
            if (network) typeof(RelayApi).GetProperty("IsLocal", Members).SetValue(api, false);
            var form = new SupportForm(api);
            // Off the local-test mode the form would also ask the update server, which is not here.
            if (network) Set(form, "nextUpdateCheck", DateTime.MaxValue);
            form.Show();
            return form;
        }

        internal static SupportForm Registered(RelayServer relay, bool network = false)
        {
            SupportForm form = Open(relay, network);
            Assert(Until(() => Get<TextBox>(form, "ownID").Text.Length == 9), "the form did not register");
            return form;
        }

        internal static void Exit(SupportForm form) { Call(form, "ExitApplication"); Application.DoEvents(); }

        /// <summary>
        /// Pumps the message loop until the condition holds or the time is up.
        /// </summary>
        internal static bool Until(Func<bool> condition, int seconds = 20)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                Application.DoEvents();
                if (condition()) return true;
                Thread.Sleep(10);
            }
            return condition();
        }

        internal static string Notice(SupportForm form) { return Get<Label>(form, "accountNotice").Text; }

        internal static void Assert(bool condition, string message) { if (!condition) throw new NUnit.Framework.AssertionException(message); }

        internal static T Get<T>(object target, string name)
        {
            Type type = target as Type ?? target.GetType(); object instance = target is Type ? null : target;
            FieldInfo field = type.GetField(name, Members);
            return (T)(field != null ? field.GetValue(instance) : type.GetProperty(name, Members).GetValue(instance));
        }

        internal static void Set(object target, string name, object value) { target.GetType().GetField(name, Members).SetValue(target, value); }

        internal static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType(); object instance = target is Type ? null : target;
            try { return type.GetMethod(name, Members).Invoke(instance, args); }
            catch (TargetInvocationException error) { throw error.InnerException; }
        }

        /// <summary>
        /// Answers the next modal dialog titled so, once it is open: act fills it in and closes it.
        /// </summary>
        internal static void Answer(string title, Action<Form> act, Func<Form, bool> match = null)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == title && form.Visible && (match == null || match(form)));
                if (dialog == null) return;
                timer.Dispose();
                act(dialog);
            };
            timer.Start();
        }

        internal static void Press(Control parent, string text)
        {
            Control[] all = Descendants(parent).Where(control => control.Text == text).ToArray();
            ((Button)all.Single()).PerformClick();
        }

        internal static System.Collections.Generic.IEnumerable<Control> Descendants(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control inner in Descendants(child)) yield return inner;
            }
        }

        /// <summary>
        /// A stand-in-only request of the relay, as a test's own call.
        /// </summary>
        internal static string StandIn(RelayServer relay, string pathAndQuery)
        {
            using (var client = new HttpClient())
                return client.PostAsync(Url(relay) + pathAndQuery, new StringContent("")).Result.Content.ReadAsStringAsync().Result;
        }
    }

    /// <summary>
    /// Standard error of this process (where the user32 stand-in records each injected input)
    /// goes to a file while this lives.
    /// </summary>
    sealed class StandardError : IDisposable
    {
        [DllImport("libc")] static extern int dup(int fd);
        [DllImport("libc")] static extern int dup2(int fd, int target);
        [DllImport("libc")] static extern int open(string path, int flags, int mode);
        [DllImport("libc")] static extern int close(int fd);
        readonly string path = Path.GetTempFileName();
        readonly int saved;

        internal StandardError()
        {
            saved = dup(2);
            int file = open(path, 0x241, 420); // O_WRONLY | O_CREAT | O_TRUNC, 0644
            dup2(file, 2); close(file);
        }

        internal string Text { get { return File.ReadAllText(path); } }

        public void Dispose() { dup2(saved, 2); close(saved); File.Delete(path); }
    }
}
