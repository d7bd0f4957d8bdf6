using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using TorlaRa.CRM.BRIDEVIK.DocumentUploader;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DocumentUploader.Tests
{
    /// <summary>
    /// Runs test code on one STA thread with a message loop, as the program runs. Modal dialogs
    /// and message boxes that the code opens are answered by handlers that a timer calls.
    /// </summary>
    public static class UI
    {
        static Control invoker;
        static readonly List<Func<Form, bool>> handlers = new List<Func<Form, bool>>();
        static readonly HashSet<Form> seen = new HashSet<Form>();
        static bool busy;

        static void Start()
        {
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread thread = new Thread(() =>
            {
                invoker = new Control();
                invoker.CreateControl();
                IntPtr handle = invoker.Handle;
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (s, e) => Answer();
                timer.Start();
                ready.Set();
                // Application.Exit (Quit) ends a loop; the next one takes over.
                while (true) Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
        }

        public static void Run(Action action)
        {
            if (invoker == null) Start();
            Exception error = null;
            invoker.Invoke((MethodInvoker)(() =>
            {
                handlers.Clear();
                try { action(); } catch (Exception ex) { error = ex; }
                handlers.Clear();
            }));
            if (error != null) ExceptionDispatchInfo.Capture(error is TargetInvocationException ? error.InnerException : error).Throw();
        }

        /// <summary>The next modal form that opens is handed to handler, which answers it.</summary>
        public static void OnModal(Func<Form, bool> handler)
        {
            handlers.Add(handler);
        }

        /// <summary>Answers the next message box with result, keeping its text in texts.</summary>
        public static void OnMessage(List<string> texts, DialogResult result = DialogResult.OK)
        {
            OnModal(f =>
            {
                if (f.GetType().Name != "MessageBoxForm") return false;
                texts.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                f.DialogResult = result;
                return true;
            });
        }

        static void Answer()
        {
            if (busy || handlers.Count == 0) return;
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!f.Modal || !f.Visible || seen.Contains(f) && f.GetType().Name == "MessageBoxForm") continue;
                busy = true;
                try
                {
                    if (handlers.Count > 0 && handlers[0](f))
                    {
                        handlers.RemoveAt(0);
                        seen.Add(f);
                    }
                }
                finally { busy = false; }
                return;
            }
        }

        public static void Pump(Func<bool> until, int milliseconds = 60000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!until())
            {
                if (sw.ElapsedMilliseconds > milliseconds) throw new TimeoutException("The condition did not hold in time");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Waits from the test's thread, with the UI thread left in its message loop, as the program
        /// waits for an upload. When until does not hold in time, the UI thread may stand still in
        /// Mono's X11 driver while another thread waits there for a NoExpose event that never comes:
        /// the event is then sent to window until until holds, so that the run goes on. True when
        /// until held in time.
        /// </summary>
        public static bool WaitInLoop(Func<bool> until, IntPtr window, int milliseconds = 60000)
        {
            if (SpinWait.SpinUntil(until, milliseconds)) return true;
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            long[] noExpose = new long[24];
            noExpose[0] = 14;
            noExpose[4] = (long)window;
            Stopwatch sw = Stopwatch.StartNew();
            while (!until() && sw.ElapsedMilliseconds < milliseconds)
            {
                XSendEvent(display, window, false, IntPtr.Zero, noExpose);
                XFlush(display);
                Thread.Sleep(50);
            }
            XCloseDisplay(display);
            return false;
        }

        [System.Runtime.InteropServices.DllImport("libX11.so.6")]
        static extern IntPtr XOpenDisplay(IntPtr name);
        [System.Runtime.InteropServices.DllImport("libX11.so.6")]
        static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, long[] xevent);
        [System.Runtime.InteropServices.DllImport("libX11.so.6")]
        static extern int XFlush(IntPtr display);
        [System.Runtime.InteropServices.DllImport("libX11.so.6")]
        static extern int XCloseDisplay(IntPtr display);

        public static void Click(Control control)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
            Application.DoEvents();
        }

        /// <summary>Types text into a record combo as a user does, then lets the program handle it.</summary>
        public static void Type(ComboBox combo, string text)
        {
            combo.Text = text;
            combo.SelectionStart = text.Length;
            Call(combo.FindForm(), "cmbExistingRecord_TextUpdate", combo, EventArgs.Empty);
            Idle(combo.FindForm());
        }

        /// <summary>Picks an item of a record combo and closes its list, as a user does.</summary>
        public static void Pick(ComboBox combo, int index)
        {
            combo.SelectedIndex = index;
            Call(combo.FindForm(), "cmbParent1_DropDownClosed", combo, EventArgs.Empty);
            Idle(combo.FindForm());
        }

        /// <summary>Lets Application_Idle work through the queued combo requests.</summary>
        public static void Idle(Form form)
        {
            Pump(() => { Application.RaiseIdle(EventArgs.Empty); return Get<System.Collections.IList>(form, "a_queue").Count == 0; });
            Application.DoEvents();
        }

        public static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        public static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, args.Select(a => a.GetType() == typeof(EventArgs) ? typeof(EventArgs) : a.GetType()).ToArray(), null).Invoke(target, args);
        }
    }

    /// <summary>
    /// A test's own start: a fresh registry branch and its own copy of the sample organization,
    /// and Form1 as Program creates it. The Settings values of the README sign in.
    /// </summary>
    public class Session : IDisposable
    {
        static readonly string Bin = Path.GetDirectoryName(typeof(Session).Assembly.Location);
        public static readonly string Root = FindRoot();
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "bridevik-test-" + Guid.NewGuid().ToString("N"));
        public string OrganizationPath { get { return Path.Combine(Folder, "organization.xml"); } }
        public string UploadsFolder { get { return Path.Combine(Folder, "uploads"); } }
        Process tools;

        public Session()
        {
            Directory.CreateDirectory(Folder);
            File.Copy(Path.Combine(Root, "stubs", "crm", "organization.xml"), OrganizationPath);
            Environment.SetEnvironmentVariable("BRIDEVIK_ORGANIZATION", OrganizationPath);
            Environment.SetEnvironmentVariable("BRIDEVIK_TOOLS_FOLDER", UploadsFolder);
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE\\BRIDEVIK Global", false);
            // Mono writes a changed key out when it is collected: the Profiles folder must be there.
            Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\BRIDEVIK Global\\BRIDEVIK Document Uploader\\Profiles").Close();
        }

        static string FindRoot()
        {
            DirectoryInfo dir = new DirectoryInfo(Bin);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "crm", "organization.xml"))) dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>Starts the Tools page stand-in on the sample organization's port.</summary>
        public void StartTools()
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "ToolsPage.exe") + "\"");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            tools = Process.Start(psi);
            tools.StandardOutput.ReadLine();
        }

        public void StopTools()
        {
            if (tools != null && !tools.HasExited) { tools.Kill(); tools.WaitForExit(); }
            tools = null;
        }

        /// <summary>
        /// Form1 shown as Program shows it. When the Settings dialog opens by itself, it connects
        /// with the README's values (connect) and is closed. The queue starts empty.
        /// </summary>
        public Form1 Start(bool connect = true)
        {
            Form1 form = new Form1();
            Form2 settings = UI.Get<Form2>(form, "form2");
            UI.OnModal(f =>
            {
                if (f != settings) return false;
                if (connect) FillSettings(settings, "sample-secret");
                UI.Click(settings.btnOK);
                return true;
            });
            bool shown = false;
            form.Shown += (s, e) => shown = true;
            form.Show();
            UI.Pump(() => shown);
            UI.Idle(form);
            UI.Click(form.btnRemove);
            return form;
        }

        public static void FillSettings(Form2 settings, string secret)
        {
            settings.cmbProtocol.SelectedIndex = 1;
            settings.tbServerName.Text = "bridevik.crm4.dynamics.com";
            settings.cbUseDefaultCredentials.Checked = false;
            settings.tbUserName.Text = "6f1c2b9e-0d4a-4c3e-9a51-2b7d8e4f1a20";
            settings.tbPassword.Text = secret;
            settings.cbSavePassword.Checked = true;
            UI.Click(settings.btnRetrieveOrganizations);
        }

        public static void SelectEntity(Form1 form, string logicalName)
        {
            for (int i = 0; i < form.cmbEntity.Items.Count; i++)
            {
                if (((string[])((ComboBoxItem)form.cmbEntity.Items[i]).Value)[1] == logicalName) form.cmbEntity.SelectedIndex = i;
            }
            UI.Idle(form);
        }

        /// <summary>The records of an entity in this session's organization file, oldest first.</summary>
        public List<Microsoft.Xrm.Sdk.Entity> Records(string entity)
        {
            Microsoft.Xrm.Sdk.Query.QueryExpression query = new Microsoft.Xrm.Sdk.Query.QueryExpression(entity) { ColumnSet = new Microsoft.Xrm.Sdk.Query.ColumnSet(true) };
            query.AddOrder("createdon", Microsoft.Xrm.Sdk.Query.OrderType.Ascending);
            return new Microsoft.Xrm.Tooling.Connector.Organization(OrganizationPath).RetrieveMultiple(query).Entities.ToList();
        }

        public string NewFile(string name, string text)
        {
            string path = Path.Combine(Folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            StopTools();
            try { Directory.Delete(Folder, true); } catch { }
        }
    }
}
