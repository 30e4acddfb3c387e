/*
 * Tests the installer wizard end to end by showing a real InstallForm, clicking its buttons with
 * PerformClick, and pumping the Windows Forms message loop until a page label, message box or log
 * file appears. Each test instance gets its own temporary folder, which the constructor makes the
 * current directory and Dispose restores and deletes. Show and ReachOptions bring the form to a
 * known page, and PumpUntil and InstallClosingMessageBoxes wait for the install to finish. Find
 * and FindAll locate controls by type and caption anywhere in the control tree. RunMain instead
 * runs the program's real entry point under timers.
 */
using Timer = System.Windows.Forms.Timer;

namespace BradeTix.Tests;

/// <summary>
/// Drives the wizard through its own buttons, on a shown form, as a user would.
/// </summary>
public class WizardTests : IDisposable
{
    /// <summary>
    /// The install test compares this file's bytes in the chosen folder with the embedded resource.
    /// </summary>
    private const string AppExe = "三叶电脑检测工具.exe";

    /// <summary>
    /// A fresh GUID in "N" form (32 hex digits, no dashes) gives each test instance its own folder,
    /// so runs never share files.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "BradeTix.Tests." + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured before the constructor changes the process-wide current directory, so Dispose can
    /// put it back.
    /// </summary>
    private readonly string startDir = Environment.CurrentDirectory;

    public WizardTests()
    {
        // The start-menu folder is relative on Mono, so it lands here rather than beside the tests.
        Directory.CreateDirectory(root);
        Environment.CurrentDirectory = root;
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = startDir;
        // Deletion is best effort: an IOException, for example from a file the launched program
        // still holds, is swallowed so cleanup cannot fail the test.
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    [Fact]
    public void StartOpensOnTheWelcomePageWithBackDisabled()
    {
        // Both start opposite to the expected values, so the asserts fail if the callback never
        // runs.
        bool welcome = false, backEnabled = true;
        RunMain(form =>
        {
            welcome = Find<Label>(form, "欢迎使用安装向导").Visible;
            backEnabled = Find<Button>(form, "上一步").Enabled;
            // Closing the form ends the message loop inside Main, so RunMain can return.
            form.Close();
        });
        Assert.True(welcome);
        Assert.False(backEnabled);
    }

    [Fact]
    public void NextAndBackWalkThePages()
    {
        using InstallForm form = Show();
        Find<Button>(form, "下一步").PerformClick();
        Assert.True(Find<Label>(form, "选择安装位置").Visible);
        Find<Button>(form, "下一步").PerformClick();
        Assert.True(Find<Label>(form, "选择附加选项").Visible);
        Find<Button>(form, "上一步").PerformClick();
        Assert.True(Find<Label>(form, "选择安装位置").Visible);
        Find<Button>(form, "下一步").PerformClick();
        Assert.True(Find<Button>(form, "安装").Visible);
    }

    [Fact]
    public void CancelEndsTheApplication()
    {
        // RunMain returns true only if the loop ended before its 20-second limit, so this passes
        // only when 取消 ends the application by itself.
        Assert.True(RunMain(form => Find<Button>(form, "取消").PerformClick()));
    }

    [Fact]
    public void InstallWritesTheProgramAndTheUninstaller()
    {
        // The space and percent sign exercise quoting and escaping in the generated batch script.
        string dir = Path.Combine(root, "三叶 100% 工具");
        using InstallForm form = ReachOptions(dir);
        Find<Button>(form, "安装").PerformClick();
        PumpUntil(() => Find<Label>(form, "✓ 安装完成").Visible);

        using var embedded = new MemoryStream();
        // The null-forgiving operator means a missing resource fails with a NullReferenceException
        // rather than a clear assert.
        typeof(InstallForm).Assembly.GetManifestResourceStream("BradeTix.app.exe")!.CopyTo(embedded);
        Assert.Equal(embedded.ToArray(), File.ReadAllBytes(Path.Combine(dir, AppExe)));
        // Read as bytes, so a byte-order mark would stand in front of "@echo off".
        string bat = System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(dir, "uninstall.bat")));
        Assert.StartsWith("@echo off\n", bat);
        // The script deletes itself with its folder, and cmd reads a batch file a line at a time, so
        // it leaves the folder and reads the rest as one block before that.
        Assert.Contains($"cd /d \"%TEMP%\"\n(\nrmdir /s /q \"{Path.Combine(root, "三叶 100%% 工具")}\"\n", bat);
        Assert.EndsWith("\n)", bat);
    }

    [Fact]
    public void BlankFolderShowsAnErrorAndReturnsToTheFolderPage()
    {
        using InstallForm form = ReachOptions("   ");
        List<string> messages = InstallClosingMessageBoxes(form);
        Assert.True(Find<Label>(form, "选择安装位置").Visible);
        Assert.Equal(new[] { "错误" }, messages);
    }

    [Fact]
    public void FailedInstallShowsAnErrorAndReturnsToTheOptionsPage()
    {
        string file = Path.Combine(root, "a file");
        // A directory cannot be created beneath an existing file, so the install step itself
        // fails.
        File.WriteAllText(file, "");
        using InstallForm form = ReachOptions(Path.Combine(file, "HZsanyetool"));
        List<string> messages = InstallClosingMessageBoxes(form);
        Assert.True(Find<Label>(form, "选择附加选项").Visible);
        Assert.Equal(new[] { "错误" }, messages);
    }

    [Fact]
    public void FinishWithLaunchCheckedStartsTheInstalledProgram()
    {
        string dir = Path.Combine(root, "app");
        using InstallForm form = ReachOptions(dir);
        Find<Button>(form, "安装").PerformClick();
        PumpUntil(() => Find<Label>(form, "✓ 安装完成").Visible);
        Assert.True(FindAll(form).OfType<CheckBox>().Single(c => Equals(c.Tag, "launch")).Checked);

        Find<Button>(form, "完成").PerformClick();
        string log = Path.Combine(dir, "started.log");
        // Waits for a full line, because the log can exist before the launched process has
        // finished writing it.
        PumpUntil(() => File.Exists(log) && File.ReadAllText(log).EndsWith(Environment.NewLine), 60);
        Assert.Equal(dir + Environment.NewLine, File.ReadAllText(log));
    }

    /// <summary>
    /// Runs the program's own Main; onShown gets the wizard once its loop runs. Returns whether
    /// the loop ended by itself within the time limit.
    /// </summary>
    private static bool RunMain(Action<InstallForm> onShown)
    {
        bool timedOut = false;
        // Gives the loop about 100 ms to start before the callback gets the form.
        using var start = new Timer { Interval = 100 };
        // After 20 seconds, this closes every wizard so a stuck test still returns.
        using var limit = new Timer { Interval = 20000 };
        start.Tick += (s, e) =>
        {
            start.Stop();
            onShown(Application.OpenForms.OfType<InstallForm>().Single());
        };
        limit.Tick += (s, e) =>
        {
            limit.Stop();
            timedOut = true;
            Application.OpenForms.OfType<InstallForm>().ToList().ForEach(f => f.Close());
        };
        start.Start();
        limit.Start();
        // Main blocks here in its message loop until the wizards close; both timers tick on this
        // thread inside that loop.
        typeof(InstallForm).Assembly.EntryPoint!.Invoke(null, null);
        return !timedOut;
    }

    private static InstallForm Show()
    {
        // Continuations posted to the current context are then queued to this thread's message
        // loop and run during DoEvents.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        InstallForm form = new();
        form.Show();
        // Lets the form finish showing before any click.
        Application.DoEvents();
        return form;
    }

    private static InstallForm ReachOptions(string folder)
    {
        InstallForm form = Show();
        Find<Button>(form, "下一步").PerformClick();
        FindAll(form).OfType<TextBox>().Single().Text = folder;
        Find<Button>(form, "下一步").PerformClick();
        return form;
    }

    /// <summary>
    /// Presses 安装, closes each message box as it opens until the install has ended on a page
    /// with buttons, and returns their captions.
    /// </summary>
    private static List<string> InstallClosingMessageBoxes(InstallForm form)
    {
        List<string> captions = new();
        using var timer = new Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            // ToList copies the open forms first, because closing a box changes OpenForms during
            // enumeration.
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f is not InstallForm).ToList())
            {
                captions.Add(box.Text);
                box.Close();
            }
        };
        timer.Start();
        Find<Button>(form, "安装").PerformClick();
        // Requires a caption and any visible button, so it returns only after an error has shown
        // and a page with buttons is back.
        PumpUntil(() => captions.Count > 0 && FindAll(form).OfType<Button>().Any(b => b.Visible));
        return captions;
    }

    private static void PumpUntil(Func<bool> done, int seconds = 20)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            // Once the deadline passes this throws, failing the test instead of spinning forever.
            Assert.True(DateTime.Now < end, "timed out");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Depth first, each control before its children, covering every descendant.
    /// </summary>
    private static IEnumerable<Control> FindAll(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(FindAll(c)));

    /// <summary>
    /// Single throws if no control of that type, or more than one, has exactly this caption.
    /// </summary>
    private static T Find<T>(Control parent, string text) where T : Control =>
        FindAll(parent).OfType<T>().Single(c => c.Text == text);
}
