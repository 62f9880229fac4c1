using System;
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
        private int tokens;

        public readonly string Url;
        public readonly List<(string Path, string Auth, string Body)> Requests = new List<(string, string, string)>();
        public Func<string, string, string, (int Status, string Body)> Reply;

        public FakeTelnerio()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            Reply = DefaultReply;
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public TelnerioMTOptions Options(string email = "anna@x.test", string password = "secret")
        {
            return new TelnerioMTOptions(
                new TelnerioMTGeneralSettings { BaseApiUrl = Url, BaseAuthUrl = Url + "auth" },
                new TelnerioMTSecureSettings { Email = email, Password = password });
        }

        public List<string> Paths(string suffix) => Requests.Where(r => r.Path.EndsWith(suffix)).Select(r => r.Body).ToList();

        public (int, string) DefaultReply(string path, string auth, string body)
        {
            if (path.EndsWith("/token"))
            {
                string client = body.Split('&').First(p => p.StartsWith("client_id=")).Substring(10);
                return (200, $"{{\"access_token\":\"tok-{client}-{Interlocked.Increment(ref tokens)}\",\"expires_in\":3600}}");
            }
            if (path.EndsWith("/translate"))
                return (200, new JObject { ["segments"] = new JArray(JObject.Parse(body)["segments"].Select(s => "DE:" + s)) }.ToString());
            return (404, "");
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                string auth = context.Request.Headers["Authorization"];
                lock (Requests) Requests.Add((context.Request.Url.AbsolutePath, auth, body));
                (int status, string reply) = Reply(context.Request.Url.AbsolutePath, auth, body);
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }

    /// <summary>
    /// The host's environment: resource strings come from Texts, and every call is recorded.
    /// </summary>
    internal sealed class TestEnvironment : IEnvironment2
    {
        public readonly List<string> Calls = new List<string>();
        public Func<string, string> Texts = key => null;

        public string GetResourceString(string pluginId, string key) => Texts(key);
        public void PluginAvailabilityChanged() => Calls.Add("availability");
        public void ShowHelp(string topic) => Calls.Add("help " + topic);
    }

    internal static class Dialog
    {
        public static T Get<T>(object form, string field) =>
            (T)form.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        public static void Call(object form, string method, params object[] args) =>
            form.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);

        /// <summary>
        /// Runs director.EditOptions on a UI thread and plays the steps against the dialog, one
        /// each tick once the one before returned true. Message boxes are answered OK and their
        /// captions are added to boxes.
        /// </summary>
        public static PluginSettings Run(IEnvironment environment, PluginSettings settings, List<string> boxes, params Func<TelnerioMTOptionsForm, bool>[] steps)
        {
            PluginSettings result = null;
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                JalleBexDirector director = new JalleBexDirector { Environment = environment };
                int step = 0;
                DateTime deadline = DateTime.Now.AddSeconds(20);
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (s, e) =>
                {
                    Form[] open = Application.OpenForms.Cast<Form>().ToArray();
                    TelnerioMTOptionsForm form = open.OfType<TelnerioMTOptionsForm>().FirstOrDefault();
                    Form box = open.LastOrDefault(f => !(f is TelnerioMTOptionsForm));
                    if (box != null)
                    {
                        boxes.Add(box.Text);
                        box.DialogResult = DialogResult.OK;
                    }
                    else if (form != null && form.Visible && step < steps.Length && steps[step](form))
                        step++;
                    else if (form != null && DateTime.Now > deadline)
                        form.Close();
                };
                timer.Start();
                try { result = director.EditOptions(null, settings); }
                catch (Exception ex) { error = ex; }
                timer.Dispose();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null)
                throw error;
            return result;
        }
    }
}
