using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Cinema.Tests
{
    /// <summary>
    /// The program as Program.Main starts it ("debug"), on its own UI thread, with the amplifier
    /// stand-in in this process at 192.0.2.1, the program's own address in the namespace of
    /// stubs/netns.sh. The program keeps its state in statics, so one window serves every test of
    /// the App collection. Message boxes are answered with Answer and their texts kept.
    /// </summary>
    public sealed class AppHost : IDisposable
    {
        public const string Ip = "192.0.2.1";
        public Form1 Form;
        public FakeAmp.Module Amps;
        public readonly List<string> Messages = new List<string>();
        /// <summary>The page and section buttons as FirstStart left them.</summary>
        public readonly string StartState;
        public DialogResult Answer = DialogResult.Yes;
        /// <summary>Called on the UI thread for each other dialog the program shows.</summary>
        public Action<Form> OnDialog;
        private Thread ui;
        private System.Threading.Timer watcher;
        private readonly HashSet<Form> seen = new HashSet<Form>();

        public AppHost()
        {
            // The program looks for its files in the folder of the process (here the test host's)
            // and opens them from the working folder, as when started from its own folder.
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            Directory.SetCurrentDirectory(Application.StartupPath);
            File.Copy(Path.Combine(bin, "P_L.xml"), "P_L.xml", true);
            Directory.CreateDirectory("images");
            foreach (string image in Directory.GetFiles(Path.Combine(bin, "images")))
                File.Copy(image, Path.Combine("images", Path.GetFileName(image)), true);
            File.WriteAllText("config.ini", "<DataClass><UdpAddress>" + Ip + "</UdpAddress></DataClass>");
            StartAmps();
            ui = new Thread(() => typeof(Form1).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "debug" } }));
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            WaitFor(() => Interface.MainForm != null && Interface.Project != null, 30000);
            Form = (Form1)Interface.MainForm;
            StartState = Ui(() => Get<TabControl>("tabControl1").SelectedTab.Name + " " + string.Join(" ", new[] { "buttonRoom", "buttonMaping", "buttonControl", "buttonEQ", "buttonWizard" }.Select(b => b + "=" + Get<Button>(b).Enabled)));
            watcher = new System.Threading.Timer(_ => { try { Form.BeginInvoke((MethodInvoker)Watch); } catch { } }, null, 200, 200);
        }

        public void StartAmps(string args = "")
        {
            Amps?.Stop();
            Amps = new FakeAmp.Module(FakeAmp.Options.Parse(("--ip " + Ip + " " + args).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)));
            Amps.Start();
        }

        private void Watch()
        {
            foreach (Form f in Application.OpenForms)
            {
                if (f == Form || !f.Visible || seen.Contains(f)) continue;
                seen.Add(f);
                // A dialog shown again before the next tick (Form4 in one drag after another) is new again.
                f.VisibleChanged -= Unseen;
                f.VisibleChanged += Unseen;
                if (f.GetType().Name == "MessageBoxForm")
                {
                    lock (Messages) Messages.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                    f.DialogResult = Answer;
                }
                else if (OnDialog != null)
                    OnDialog(f);
            }
            seen.RemoveWhere(f => !f.Visible);
        }

        private void Unseen(object sender, EventArgs e)
        {
            if (!((Form)sender).Visible)
                seen.Remove((Form)sender);
        }

        public T Get<T>(string name)
        {
            return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(Form);
        }

        /// <summary>A copy of len bytes at addr of one of amplifier amp's memories in the stand-in (chip picks which).</summary>
        public byte[] Mem(int amp, Func<FakeAmp.Amplifier, byte[]> chip, int addr, int len)
        {
            lock (Amps.Sync)
                return chip(Amps.Amplifiers[amp]).Skip(addr).Take(len).ToArray();
        }

        /// <summary>Runs a private method of Form1 (a handler, say) on the UI thread and waits for it.</summary>
        public object Call(string method, params object[] args)
        {
            return Ui(() => typeof(Form1).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(Form, args));
        }

        public T Ui<T>(Func<T> f)
        {
            return (T)Form.Invoke(f);
        }

        public void Ui(Action a)
        {
            Form.Invoke(a);
        }

        /// <summary>Raises the control's event through its wiring, as a user's action would, and waits for it.</summary>
        public void Raise(string control, string onEvent, EventArgs e = null)
        {
            Control c = Get<Control>(control);
            Ui(() => c.GetType().GetMethod(onEvent, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e?.GetType() ?? typeof(EventArgs) }, null).Invoke(c, new object[] { e ?? EventArgs.Empty }));
        }

        /// <summary>Raises an event of a control of a dialog (Form3, say) the same way.</summary>
        public void Raise(Control c, string onEvent, EventArgs e = null)
        {
            Ui(() => c.GetType().GetMethod(onEvent, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e?.GetType() ?? typeof(EventArgs) }, null).Invoke(c, new object[] { e ?? EventArgs.Empty }));
        }

        /// <summary>Answers the file dialogs (forms under Mono) with this path.</summary>
        public void AnswerFile(string path)
        {
            OnDialog = f =>
            {
                if (!(f.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f) is FileDialog d))
                    return;
                ((Control)typeof(FileDialog).GetField("fileNameComboBox", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(d)).Text = path;
                ((Button)typeof(FileDialog).GetField("openSaveButton", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(d)).PerformClick();
            };
        }

        public void Click(string button)
        {
            Raise(button, "OnClick");
        }

        public static void WaitFor(Func<bool> condition, int ms = 30000)
        {
            for (int t = 0; !condition(); t += 50)
            {
                Assert.True(t < ms, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>Searches, picks the stand-in's module and connects to its group, unless that group is already shown.</summary>
        public void Connect()
        {
            if (Interface.Section != Interface.Sections.Network && TCPnet.DeviceList.Count == Amps.Amplifiers.Count && !Interface.ReadingData)
                return;
            Click("buttonNetwork");
            // A search that finds nothing is searched again, as the user would.
            for (int i = 0; i == 0 || Ui(() => Get<DataGridView>("dataGridView1").Rows.Count) == 0; i++)
            {
                Assert.True(i < 3, "nothing found");
                Click("buttonSearch");
                for (int t = 0; t < 200 && Ui(() => Get<DataGridView>("dataGridView1").Rows.Count) == 0; t++)
                    Thread.Sleep(50);
            }
            Raise("dataGridView1", "OnClick");
            Click("buttonConnect");
            WaitFor(() => !Interface.ReadingData && Ui(() => Get<DataGridView>("dataGridRoom").Rows.Count) == Amps.Amplifiers.Count);
        }

        public void Dispose()
        {
            watcher.Dispose();
            Ui(() => Form.Close());
            ui.Join(30000);
            Amps.Stop();
        }
    }

    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppHost>
    {
    }
}
