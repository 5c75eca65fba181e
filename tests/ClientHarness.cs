using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The client tests drive one App at a time, apart from the other tests: the command line and the
// profile folders that App reads belong to the whole process.
[CollectionDefinition("client", DisableParallelization = true)]
public class ClientCollection { }

/// <summary>
/// The client's App in this process, as `SysaNix-0.23.exe --demo --data FILE` joins it: the process
/// arguments are set to that command line (App reads Environment.GetCommandLineArgs, and under Mono
/// mono_runtime_set_main_args is what Main's arguments come from), the profile folders
/// (LocalApplicationData, ApplicationData) point into a temporary folder, and App is made and run on
/// its own STA thread. Do runs test code on that thread; modal windows that the code opens are
/// answered, in order, by Answer; a window with no answer waiting is closed and fails the Do.
/// </summary>
public sealed class Client : IDisposable
{
    public static readonly Type AppType = typeof(BusinessData).Assembly.GetType("App", true);
    public static TimeSpan Timeout = TimeSpan.FromSeconds(30);
    [DllImport("__Internal")] static extern int mono_runtime_set_main_args(int argc, string[] argv);
    static readonly string[] processArgs = Environment.GetCommandLineArgs();
    static readonly string[] profileVariables = { "XDG_DATA_HOME", "XDG_CONFIG_HOME" };
    readonly string[] profile = profileVariables.Select(Environment.GetEnvironmentVariable).ToArray();

    public readonly string Folder, DataFile;
    /// <summary>Every window seen besides App, in order, as "caption: text".</summary>
    public readonly List<string> Dialogs = new List<string>();
    public Form App { get; private set; }
    readonly Thread thread;
    readonly Queue<Action<Form>> answers = new Queue<Action<Form>>();
    readonly List<string> unanswered = new List<string>();
    readonly HashSet<Form> seen = new HashSet<Form>(), busy = new HashSet<Form>();

    readonly bool ownFolder;
    /// <summary>Starts the client: with demo on local data (data saved to DataFile first when given, else the program's own sample data), without demo at its sign-in page; in folder, a restart of an earlier client (the caller deletes it).</summary>
    public Client(BusinessData data = null, bool demo = true, string folder = null)
    {
        ownFolder = folder == null;
        Folder = folder ?? Path.Combine(Path.GetTempPath(), "sysanix-client-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(Folder);
        DataFile = Path.Combine(Folder, "isletme.json");
        if (data != null) data.Save(DataFile);
        // Mono reads LocalApplicationData and ApplicationData from these on every call; HOME it reads once.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "local"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "config"));
        var args = new List<string> { AppType.Assembly.Location };
        if (demo) args.AddRange(new[] { "--demo", "--data", DataFile });
        mono_runtime_set_main_args(args.Count, args.ToArray());
        Exception error = null; var ready = new ManualResetEventSlim();
        thread = new Thread(() =>
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 }; timer.Tick += (s, e) => AnswerWindow(); timer.Start();
            try
            {
                App = (Form)Activator.CreateInstance(AppType, true); App.Show();
                // Mono's WindowsFormsSynchronizationContext posts every await continuation through one
                // static control made on the first UI thread of the process; once that client has
                // ended, a later client's async handlers would never come back. Each client gets its own.
                var invoke = new Control(); invoke.CreateControl();
                typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, invoke);
            }
            catch (Exception ex) { error = ex; } finally { ready.Set(); }
            if (error == null) Application.Run(App);
            timer.Dispose();
        }) { IsBackground = true, Name = "SysaNix client" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.CurrentCulture = thread.CurrentUICulture = new System.Globalization.CultureInfo("tr-TR");
        thread.Start();
        if (!ready.Wait(Timeout)) throw new TimeoutException("İstemci açılmadı: " + string.Join(" / ", Dialogs));
        if (error != null) { Dispose(); Rethrow(error); }
        try { Check(); } catch { Dispose(); throw; }
    }

    /// <summary>Polls the client thread until done holds; fails with the windows seen on time-out.</summary>
    public void Until(Func<bool> done, string what)
    {
        var end = DateTime.UtcNow + Timeout;
        while (!Do(done)) { if (DateTime.UtcNow > end) throw new TimeoutException(what + ": " + string.Join(" / ", Dialogs)); Thread.Sleep(50); }
    }

    /// <summary>Closes the next window that opens with this result.</summary>
    public Client Answer(DialogResult result) { return Answer(f => Close(f, result)); }
    /// <summary>Hands the next window that opens to handle (on the client thread); a window still open after it gets the next answer.</summary>
    public Client Answer(Action<Form> handle) { lock (answers) answers.Enqueue(handle); return this; }

    /// <summary>Runs body on the client thread and returns when it ends; fails on its exception, a window left unanswered or a time-out.</summary>
    public void Do(Action body) { Do<object>(() => { body(); return null; }); }
    public T Do<T>(Func<T> body)
    {
        if (Thread.CurrentThread == thread) return body();
        T result = default(T); Exception error = null; var done = new ManualResetEventSlim();
        App.BeginInvoke((Action)(() => { try { result = body(); } catch (Exception ex) { error = ex; } finally { done.Set(); } }));
        if (!done.Wait(Timeout)) throw new TimeoutException("İstemci yanıt vermedi; pencereler: " + string.Join(" / ", Dialogs));
        if (error != null) Rethrow(error);
        Check(); return result;
    }

    /// <summary>Calls App's own member by name (private ones too), on the client thread.</summary>
    public object Invoke(string name, params object[] args)
    {
        var method = AppType.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => m.Name == name && m.GetParameters().Length == args.Length && m.GetParameters().Zip(args, (p, a) => a == null ? !p.ParameterType.IsValueType : p.ParameterType.IsInstanceOfType(a)).All(x => x))
            .FirstOrDefault();
        if (method == null) throw new MissingMethodException("App", name);
        return Do(() => method.Invoke(method.IsStatic ? null : App, args));
    }
    public T Invoke<T>(string name, params object[] args) { return (T)Invoke(name, args); }
    public object Get(string name) { return Do(() => { var f = Field(name); return f != null ? f.GetValue(App) : Property(name).GetValue(App, null); }); }
    public T Get<T>(string name) { return (T)Get(name); }
    public void Set(string name, object value) { Do(() => { var f = Field(name); if (f != null) f.SetValue(App, value); else Property(name).SetValue(App, value, null); }); }
    public BusinessData Data { get { return Get<BusinessData>("data"); } }
    /// <summary>The open tab of the shell (App itself at the sign-in page).</summary>
    public Control Page { get { return Do(() => { var tabs = Get<TabControl>("tabs"); return tabs == null ? (Control)App : tabs.SelectedTab; }); } }

    static FieldInfo Field(string name) { return AppType.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic); }
    static PropertyInfo Property(string name)
    {
        var p = AppType.GetProperty(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        if (p == null) throw new MissingMemberException("App", name); return p;
    }

    // Helpers for answers and pages (call them on the client thread: inside Answer or Do).
    /// <summary>All controls under root, depth first.</summary>
    public static IEnumerable<Control> All(Control root) { foreach (Control c in root.Controls) { yield return c; foreach (var x in All(c)) yield return x; } }
    /// <summary>The input placed right after the label with this text (Field, Number, Select, ... put the label first).</summary>
    public static Control Input(Control root, string label)
    {
        var l = All(root).OfType<Label>().FirstOrDefault(x => x.Text.Trim() == label.Trim());
        if (l == null) throw new InvalidOperationException("Etiket yok: " + label);
        var siblings = l.Parent.Controls; return siblings[siblings.GetChildIndex(l) + 1];
    }
    /// <summary>Fills the input next to label: text, number, choice (by item text), tick or date.</summary>
    public static void Fill(Control root, string label, object value)
    {
        var c = Input(root, label);
        if (c is NumericUpDown) ((NumericUpDown)c).Value = Convert.ToDecimal(value);
        else if (c is CheckBox) ((CheckBox)c).Checked = (bool)value;
        else if (c is DateTimePicker) ((DateTimePicker)c).Value = (DateTime)value;
        else if (c is ComboBox && ((ComboBox)c).DropDownStyle == ComboBoxStyle.DropDownList)
        {
            var box = (ComboBox)c; var item = box.Items.Cast<object>().FirstOrDefault(x => Convert.ToString(x) == Convert.ToString(value));
            if (item == null) throw new InvalidOperationException(label + " seçeneklerinde yok: " + value); box.SelectedItem = item;
        }
        else c.Text = Convert.ToString(value);
    }
    /// <summary>Clicks the button with this text.</summary>
    public static void Click(Control root, string text)
    {
        var b = All(root).OfType<Button>().FirstOrDefault(x => x.Text.Trim() == text.Trim());
        if (b == null) throw new InvalidOperationException("Düğme yok: " + text + " (" + string.Join(", ", All(root).OfType<Button>().Select(x => x.Text)) + ")");
        b.PerformClick();
    }
    /// <summary>The message of a MessageBox (Mono keeps it in msgbox_text), or the labels of any other window.</summary>
    public static string TextOf(Form f)
    {
        var message = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
        return message != null ? Convert.ToString(message.GetValue(f)) : string.Join(" | ", All(f).OfType<Label>().Select(x => x.Text).Where(x => x.Trim().Length > 0));
    }
    public static void Close(Form f, DialogResult result) { f.DialogResult = result; if (!f.Modal) f.Close(); }

    // Runs on every tick of the client thread's timer, in whichever (nested) message loop is running.
    void AnswerWindow()
    {
        var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x != App && x.Visible && !x.IsDisposed);
        if (f == null || busy.Contains(f)) return;
        if (seen.Add(f)) lock (Dialogs) Dialogs.Add(f.Text + ": " + TextOf(f));
        Action<Form> answer = null;
        lock (answers) if (answers.Count > 0) answer = answers.Dequeue();
        if (answer == null) { lock (unanswered) unanswered.Add(f.Text + ": " + TextOf(f)); Close(f, DialogResult.Cancel); return; }
        // The answer runs from the message queue, not inside Tick: Mono does not tick a timer again
        // while its Tick runs, and the answer may open the next window.
        busy.Add(f);
        f.BeginInvoke((Action)(() => { try { answer(f); } catch (Exception ex) { lock (unanswered) unanswered.Add(f.Text + ": yanıt hatası " + ex.Message); Close(f, DialogResult.Cancel); } finally { busy.Remove(f); } }));
    }

    void Check()
    {
        string[] left; lock (unanswered) { left = unanswered.ToArray(); unanswered.Clear(); }
        if (left.Length > 0) throw new Xunit.Sdk.XunitException("Yanıtlanmayan pencere: " + string.Join(" / ", left));
    }
    static void Rethrow(Exception ex) { while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException; ExceptionDispatchInfo.Capture(ex).Throw(); }

    public void Dispose()
    {
        if (App != null && thread.IsAlive)
            try { App.BeginInvoke((Action)(() => { foreach (var f in Application.OpenForms.Cast<Form>().Where(x => x != App).ToList()) f.Dispose(); App.Dispose(); Application.ExitThread(); })); } catch (InvalidOperationException) { }
        thread.Join(TimeSpan.FromSeconds(10));
        mono_runtime_set_main_args(processArgs.Length, processArgs);
        for (int i = 0; i < profileVariables.Length; i++) Environment.SetEnvironmentVariable(profileVariables[i], profile[i]);
        if (ownFolder) try { Directory.Delete(Folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
