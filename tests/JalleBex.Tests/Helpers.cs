/*
 * Provides shared test scaffolding: a local HTTP server that plays the translation service, a
 * scoped environment-variable override, a host environment that records calls, and a driver that
 * scripts the plugin's options dialog. Tests create a FakeTelnerio and build plugin options whose
 * URLs point at it. They then hand those options to the engine or to Dialog.Run. Every request the
 * plugin sends is stored in Requests so tests can assert on it later. Dialog.Run blocks the test
 * thread until the dialog closes, whether its steps close it or the timeout does.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using JalleBex;
using MemoQ.MTInterfaces;
using Newtonsoft.Json.Linq;
using Xunit;

// Tests share environment variables, a static token cache and WinForms.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalleBex.Tests
{
    /// <summary>
    /// A listener on 127.0.0.1 that records each request and answers through Reply. By default it
    /// issues a token for any login ("tok-{client_id}-{n}") and translates by prefixing "DE:".
    /// </summary>
    internal sealed class FakeTelnerio : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Counts the tokens DefaultReply has issued, so each login gets a distinct token: the
        /// first login as client acme gets tok-acme-1, and the next gets tok-acme-2.
        /// </summary>
        private int tokens;

        public readonly string Url;
        /// <summary>
        /// The serving thread appends to this list under a lock on the list itself. Each entry
        /// holds the absolute path, the Authorization header (null when the request had none) and
        /// the raw body.
        /// </summary>
        public readonly List<(string Path, string Auth, string Body)> Requests = new List<(string, string, string)>();
        /// <summary>
        /// Tests may replace this and call DefaultReply for any path they do not handle. It runs on
        /// the serving thread, one request at a time.
        /// </summary>
        public Func<string, string, string, (int Status, string Body)> Reply;

        public FakeTelnerio()
        {
            // Binding port 0 lets the OS choose a free port. The probe then releases that port so
            // the HttpListener can claim it through the prefix.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // HttpListener requires a prefix that ends in a slash, and this URL also serves as the
            // API base.
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            Reply = DefaultReply;
            listener.Prefixes.Add(Url);
            listener.Start();
            // A background thread does not keep the test process alive after the run ends.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Both service URLs point at this listener, and the auth URL sits under the "auth" path,
        /// so logins and API calls both land in Requests.
        /// </summary>
        public TelnerioMTOptions Options(string email = "anna@x.test", string password = "secret")
        {
            return new TelnerioMTOptions(
                new TelnerioMTGeneralSettings { BaseApiUrl = Url, BaseAuthUrl = Url + "auth" },
                new TelnerioMTSecureSettings { Email = email, Password = password });
        }

        /// <summary>
        /// Matches on the end of the path, so "/token" catches the token request whatever auth path
        /// comes before it.
        /// </summary>
        public List<string> BodiesTo(string suffix) => Requests.Where(r => r.Path.EndsWith(suffix)).Select(r => r.Body).ToList();

        public (int, string) DefaultReply(string path, string auth, string body)
        {
            if (path.EndsWith("/token"))
            {
                // The login body is form-encoded, and the 10-character "client_id=" prefix is cut
                // off. For example, "grant_type=password&client_id=acme" yields "acme". If no
                // client_id pair exists, First throws.
                string client = body.Split('&').First(p => p.StartsWith("client_id=")).Substring(10);
                return (200, $"{{\"access_token\":\"tok-{client}-{Interlocked.Increment(ref tokens)}\",\"expires_in\":3600}}");
            }
            if (path.EndsWith("/translate"))
                return (200, new JObject { ["segments"] = new JArray(JObject.Parse(body)["segments"].Select(s => "DE:" + s)) }.ToString());
            // Any other path gets a 404 with an empty body.
            return (404, "");
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose has closed the listener, and that ends the
                // serving thread.
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                string auth = context.Request.Headers["Authorization"];
                lock (Requests) Requests.Add((context.Request.Url.AbsolutePath, auth, body));
                (int status, string reply) = Reply(context.Request.Url.AbsolutePath, auth, body);
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                // Close sends the status and body and ends the response.
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }

    /// <summary>
    /// Sets an environment variable until disposed.
    /// </summary>
    internal sealed class EnvVar : IDisposable
    {
        private readonly string name;
        private readonly string old;

        /// <summary>
        /// Saves the previous value, which is null if the variable was unset. Dispose writes it
        /// back, and writing null removes the variable again.
        /// </summary>
        public EnvVar(string name, string value)
        {
            this.name = name;
            old = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }

        public void Dispose() => Environment.SetEnvironmentVariable(name, old);
    }

    /// <summary>
    /// The host's environment: resource strings come from Texts, and every call is recorded.
    /// </summary>
    internal sealed class TestEnvironment : IEnvironment2
    {
        public readonly List<string> Calls = new List<string>();
        /// <summary>
        /// By default every key yields null.
        /// </summary>
        public Func<string, string> Texts = key => null;

        public string GetResourceString(string pluginId, string key) => Texts(key);
        /// <summary>
        /// Tests assert on the order of the strings in Calls, such as a help call coming before
        /// availability.
        /// </summary>
        public void PluginAvailabilityChanged() => Calls.Add("availability");
        public void ShowHelp(string topic) => Calls.Add("help " + topic);
    }

    /// <summary>
    /// Reaches private dialog members by reflection and runs the options dialog on a single
    /// long-lived STA thread.
    /// </summary>
    internal static class Dialog
    {
        /// <summary>
        /// Every dialog runs on this one thread: Mono's WinForms posts async continuations to the
        /// thread that first created a control.
        /// </summary>
        private static readonly BlockingCollection<Action> UiThread = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            BlockingCollection<Action> work = new BlockingCollection<Action>();
            // The consumer runs queued actions one at a time, in the order they were added, for
            // the whole test run.
            Thread thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            // WinForms dialogs and message boxes need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        /// <summary>
        /// Reads a private instance field by name. If no field has that name, GetField returns null
        /// and the call throws.
        /// </summary>
        public static T Get<T>(object form, string field) =>
            (T)form.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        /// <summary>
        /// Invokes a private instance method, typically an event handler; tests pass null for the
        /// sender and the event args.
        /// </summary>
        public static void Call(object form, string method, params object[] args) =>
            form.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);

        /// <summary>
        /// Runs director.EditOptions on the UI thread and plays the steps against the dialog, one
        /// each tick once the one before returned true. Message boxes are answered OK and their
        /// captions are added to boxes.
        /// </summary>
        public static PluginSettings Run(IEnvironment environment, PluginSettings settings, List<string> boxes, params Func<TelnerioMTOptionsForm, bool>[] steps)
        {
            PluginSettings result = null;
            // Any exception from EditOptions is caught on the UI thread and rethrown on the test
            // thread, so the test fails with it.
            Exception error = null;
            using ManualResetEventSlim done = new ManualResetEventSlim();
            UiThread.Add(() =>
            {
                JalleBexDirector director = new JalleBexDirector { Environment = environment };
                int step = 0;
                bool busy = false;
                // The 20-second limit counts from when the UI thread picks up the action, not from
                // when Run was called.
                DateTime deadline = DateTime.Now.AddSeconds(20);
                // Two timers: one answers message boxes while a step that opened one still runs on the
                // other, which is not re-entered meanwhile.
                System.Windows.Forms.Timer boxTimer = new System.Windows.Forms.Timer { Interval = 50 };
                boxTimer.Tick += (s, e) =>
                {
                    // The newest open form that is not the options dialog counts as the message
                    // box. Setting DialogResult closes it, and the None check keeps a box from
                    // being recorded twice.
                    Form box = Application.OpenForms.Cast<Form>().LastOrDefault(f => !(f is TelnerioMTOptionsForm));
                    if (box != null && box.DialogResult == DialogResult.None)
                    {
                        boxes.Add(box.Text);
                        box.DialogResult = DialogResult.OK;
                    }
                };
                System.Windows.Forms.Timer stepTimer = new System.Windows.Forms.Timer { Interval = 50 };
                stepTimer.Tick += (s, e) =>
                {
                    TelnerioMTOptionsForm form = Application.OpenForms.OfType<TelnerioMTOptionsForm>().FirstOrDefault();
                    // A step waits while another step is running, while the dialog is not yet
                    // shown, or while any second form such as a message box is open.
                    if (busy || form == null || !form.Visible || Application.OpenForms.Count > 1)
                        return;
                    busy = true;
                    // A step that returns false is retried on the next tick. Once the steps are
                    // used up or stalled past the deadline, the form is closed so Run can return.
                    if (step < steps.Length && steps[step](form))
                        step++;
                    else if (DateTime.Now > deadline)
                        form.Close();
                    busy = false;
                };
                boxTimer.Start();
                stepTimer.Start();
                // EditOptions stays in the dialog's modal loop, and both timers tick inside that
                // loop on this thread.
                try { result = director.EditOptions(null, settings); }
                catch (Exception ex) { error = ex; }
                boxTimer.Dispose();
                stepTimer.Dispose();
                done.Set();
            });
            // The test thread blocks until the UI action has finished, even when it failed.
            done.Wait();
            if (error != null)
                throw error;
            return result;
        }
    }
}
