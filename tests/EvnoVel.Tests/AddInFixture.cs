using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using OutlookHost;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace EvnoVel.Tests
{
    [CollectionDefinition("AddIn")]
    public class AddInCollection : ICollectionFixture<AddInFixture>
    {
    }

    /// <summary>
    /// The add-in, started once per test process (ThisAddIn can be created only once) as the
    /// Outlook host joins it, over a temp copy of stubs/outlook/store.xml with Outlook 16.0, with
    /// the server stand-in run from the build output. The start is a first run (tests/run.sh gives
    /// a fresh HOME, so no settings are stored): the Options dialog opens and is filled with
    /// LockedUser (refused), then with User, whose login ends in NoLicensed; the add-in stays
    /// disabled. Tests that begin behind the licence check set WELLERIOManager.IsAddInDisabled =
    /// false themselves (on the UI thread). Dialogs the code opens are answered on the UI thread:
    /// by the answers queued with Answer, else message boxes with their first button and other
    /// forms by closing them; each one's text is kept in Dialogs.
    /// </summary>
    public sealed class AddInFixture : IDisposable
    {
        public const string User = "plain@norroro.example", Password = "plain123";
        public const string LockedUser = "locked@norroro.example", LockedPassword = "locked123";
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        private readonly Process server;
        private readonly List<string> serverLog = new List<string>();
        private readonly List<string> dialogs = new List<string>();
        private readonly Queue<Action<Form>> answers = new Queue<Action<Form>>();
        private readonly HashSet<Form> seen = new HashSet<Form>();
        private Control ui;

        public AddInFixture()
        {
            if (new RegistryHelper().Read("UserInfo") != null)
            {
                throw new InvalidOperationException("The add-in's settings are stored already; its tests need a first run, with a fresh HOME as tests/run.sh gives.");
            }

            Folder = Path.Combine(Path.GetTempPath(), "EvnoVel.Tests-" + Guid.NewGuid().ToString("N"));
            ServerOut = Path.Combine(Folder, "server-out");
            Directory.CreateDirectory(Folder);
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            File.Copy(Path.Combine(bin, "store.xml"), StoreFile = Path.Combine(Folder, "store.xml"));

            server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "NorroroServer.exe") + "\" --out \"" + ServerOut + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            server.OutputDataReceived += (s, e) => { lock (serverLog) { if (e.Data != null) serverLog.Add(e.Data); } };
            server.BeginOutputReadLine();
            try
            {
                Start();
            }
            catch
            {
                Stop();
                throw;
            }
        }

        private void Start()
        {
            WaitFor(() => ServerLog.Any(l => l.Contains("listening")) || server.HasExited, "the server stand-in to listen");
            if (server.HasExited)
            {
                throw new InvalidOperationException("The server stand-in did not start (is port 80 in use?): " + server.StandardError.ReadToEnd());
            }

            Answer(form =>
            {
                Fill(form, "textBoxAddress", "127.0.0.1");
                Fill(form, "textBoxUserName", LockedUser);
                Fill(form, "textBoxPassword", LockedPassword);
                Click(form, "OK");
                Fill(form, "textBoxUserName", User);
                Fill(form, "textBoxPassword", Password);
                Click(form, "OK");
            });
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                ui = new Control();
                ui.CreateControl();
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (s, e) => AnswerDialogs();
                timer.Start();
                try
                {
                    Host = new AddInHost(StoreFile, "16.0");
                    Host.Start();
                    StartupDialogs = Dialogs;
                    StartupRibbon = ShownRibbon();
                }
                catch (Exception e)
                {
                    error = e;
                }

                lock (answers)
                {
                    Monitor.PulseAll(answers);
                }

                System.Windows.Forms.Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            lock (answers)
            {
                thread.Start();
                if (!Monitor.Wait(answers, Timeout))
                {
                    throw new TimeoutException("The add-in's start-up did not end; dialogs so far: " + string.Join(" | ", Dialogs));
                }
            }

            if (error != null)
            {
                throw new InvalidOperationException("The add-in did not start.", error);
            }

            // The progress bar has no close box: the user waits for it, and so do the tests.
            Leave((Form)typeof(ATProgressBar).GetField("progressBar", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(WELLERIOManager.ProgressRun));
            // The start-up's background run checks the config, then imports unless the add-in is
            // disabled: it is let finish, so that no import of its own comes in a test that enables it.
            WaitFor(() => ServerLog.Any(l => l.StartsWith("Config ")), "the start-up's config check");
            Thread.Sleep(500);
        }

        /// <summary>
        /// The temp folder of this run (the store file, the server's out folder).
        /// </summary>
        public string Folder { get; private set; }

        public string StoreFile { get; private set; }

        /// <summary>
        /// The server stand-in's out folder (received.xml, attachments/).
        /// </summary>
        public string ServerOut { get; private set; }

        public AddInHost Host { get; private set; }

        public ThisAddIn AddIn { get { return (ThisAddIn)Host.AddIn; } }

        public Outlook.Application Application { get { return Host.Application; } }

        /// <summary>
        /// The server stand-in's log lines so far, one per request.
        /// </summary>
        public List<string> ServerLog { get { lock (serverLog) { return serverLog.ToList(); } } }

        /// <summary>
        /// The texts (message or title) of the dialogs answered so far, in order.
        /// </summary>
        public List<string> Dialogs { get { lock (dialogs) { return dialogs.ToList(); } } }

        /// <summary>
        /// The dialogs of the start-up and the ids of the explorer ribbon's controls shown after it.
        /// </summary>
        public List<string> StartupDialogs { get; private set; }

        public List<string> StartupRibbon { get; private set; }

        /// <summary>
        /// The ids of the explorer ribbon's buttons and menus shown now (on the UI thread).
        /// </summary>
        public List<string> ShownRibbon()
        {
            return Host.CustomUI(AddInHost.Explorer).Descendants().Where(c => c.Name.LocalName == "button" || c.Name.LocalName == "menu").Where(c => c.AncestorsAndSelf().All(Host.IsVisible)).Select(c => (string)c.Attribute("id")).ToList();
        }

        /// <summary>
        /// Queues the answers to the next dialogs, one each; an answer runs on the UI thread with
        /// the open form and must close it (e.g. with Click).
        /// </summary>
        public void Answer(params Action<Form>[] next)
        {
            lock (answers)
            {
                foreach (Action<Form> answer in next)
                {
                    answers.Enqueue(answer);
                }
            }
        }

        public T OnUi<T>(Func<T> func)
        {
            return (T)ui.Invoke(func);
        }

        public void OnUi(Action action)
        {
            ui.Invoke(action);
        }

        /// <summary>
        /// Polls until the condition holds, failing after Timeout.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > Timeout)
                {
                    throw new TimeoutException("Timed out waiting for " + what + ".");
                }

                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// A message box's message, else the form's title.
        /// </summary>
        public static string TextOf(Form form)
        {
            FieldInfo message = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            return message != null ? (string)message.GetValue(form) : form.Text;
        }

        public static void Fill(Form form, string controlName, string text)
        {
            form.Controls.Find(controlName, true).Single().Text = text;
        }

        /// <summary>
        /// Presses the button with that text.
        /// </summary>
        public static void Click(Form form, string buttonText)
        {
            All(form).OfType<Button>().First(b => b.Text.Replace("&", string.Empty) == buttonText).PerformClick();
        }

        private static IEnumerable<Control> All(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        private void AnswerDialogs()
        {
            foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Visible && !seen.Contains(f)).ToList())
            {
                seen.Add(form);
                lock (dialogs)
                {
                    dialogs.Add(TextOf(form));
                }

                Action<Form> answer;
                lock (answers)
                {
                    answer = answers.Count > 0 ? answers.Dequeue() : null;
                }

                // Posted, so that this tick ends: Mono's timer does not tick again while its
                // handler runs, and an answer may open the next dialog. A failed answer closes it.
                answer = answer ?? (form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic) != null ? f => All(f).OfType<Button>().First().PerformClick() : (Action<Form>)(f => f.Close()));
                ui.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        answer(form);
                    }
                    catch (Exception e)
                    {
                        lock (dialogs)
                        {
                            dialogs.Add("answer failed: " + e.Message);
                        }

                        form.Close();
                    }
                }));
            }
        }

        public void Dispose()
        {
            try
            {
                OnUi(() =>
                {
                    Host.Quit();
                    System.Windows.Forms.Application.ExitThread();
                });
            }
            finally
            {
                Stop();
            }
        }

        private void Stop()
        {
            if (!server.HasExited)
            {
                server.Kill();
            }

            server.WaitForExit();
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Leaves a form to the code, unanswered and open (e.g. the progress bar, which has no
        /// close box).
        /// </summary>
        public void Leave(Form form)
        {
            OnUi(() => seen.Add(form));
        }
    }
}
