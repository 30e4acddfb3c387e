/*
 * Runs a five-page install wizard in one fixed-size window. The constructor builds a header, a
 * step strip, all five page panels and a bottom button bar, then calls ShowPage(0). ShowPage is
 * the only method that switches pages: it stores the index in currentStep, shows the panel with
 * that index, recolors the step strip and sets which buttons show and what Next says.
 * BtnNext_Click reads currentStep to decide whether to advance, run DoInstall, or launch the
 * program and exit. DoInstall copies embedded resources into the chosen folder, makes shortcuts
 * through CreateShortcut and writes an uninstall script through CreateUninstaller, then goes on to
 * the finish page, or back to the options page if anything throws.
 */
namespace BradeTix;

/// <summary>
/// 自定义安装向导界面
/// </summary>
public class InstallForm : Form
{
    /// <summary>
    /// Besides the header title, AppName is the Start Menu folder name and appears in the uninstall
    /// script's paths, so changing it changes where shortcuts go and what the script deletes.
    /// </summary>
    private const string AppName = "湖州三叶电脑硬件管家";
    /// <summary>
    /// The main executable is written under this name, the finish page launches it by this name,
    /// and the uninstall script's taskkill ends processes with this image name.
    /// </summary>
    private const string AppExe = "三叶电脑检测工具.exe";
    /// <summary>
    /// Appended both to the Program Files default and to any folder picked with Browse, so the
    /// program always gets its own subfolder.
    /// </summary>
    private const string DefaultFolder = "HZsanyetool";

    private Panel pageWelcome = null!;
    private Panel pageDir = null!;
    private Panel pageComponents = null!;
    private Panel pageInstall = null!;
    private Panel pageFinish = null!;
    private Panel currentPage = null!;
    private Button btnBack = null!;
    private Button btnNext = null!;
    private Button btnCancel = null!;
    private TextBox txtInstallDir = null!;
    private CheckBox chkDesktopShortcut = null!;
    private CheckBox chkStartMenu = null!;
    private ProgressBar progressBar = null!;
    private Label lblInstallStatus = null!;
    /// <summary>
    /// One label per entry of steps; ShowPage recolors them on every page change.
    /// </summary>
    private Label[] stepLabels = null!;
    /// <summary>
    /// Index of the page on screen, 0 to 4. Only ShowPage sets it, and Back and Next both work out
    /// their target page from it.
    /// </summary>
    private int currentStep;

    /// <summary>
    /// The order must match the page indices 0–4 that ShowPage and BtnNext_Click test, and the
    /// length sets how many step labels are made and how wide each one is.
    /// </summary>
    private readonly string[] steps = { "欢迎", "安装目录", "选择组件", "安装", "完成" };

    public InstallForm()
    {
        Text = "湖州三叶电脑硬件管家 - 安装向导";
        Size = new Size(620, 480);
        StartPosition = FormStartPosition.CenterScreen;
        // The pages are placed at fixed pixel positions sized for this window, so resizing and
        // maximizing are turned off.
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.FromArgb(245, 247, 250);
        Font = new Font("微软雅黑", 9.5f);

        // 顶部标题栏
        Panel header = new()
        {
            Dock = DockStyle.Top,
            Height = 70,
            BackColor = Color.FromArgb(0, 120, 215)
        };

        Label titleLabel = new()
        {
            Text = AppName,
            ForeColor = Color.White,
            Font = new Font("微软雅黑", 16f, FontStyle.Bold),
            Location = new Point(24, 14),
            AutoSize = true
        };
        Label subLabel = new()
        {
            Text = "v2.0  |  湖州吴兴三叶电脑",
            ForeColor = Color.FromArgb(200, 220, 240),
            Font = new Font("微软雅黑", 9.5f),
            Location = new Point(26, 44),
            AutoSize = true
        };
        header.Controls.Add(titleLabel);
        header.Controls.Add(subLabel);
        Controls.Add(header);

        // 步骤指示条
        Panel stepBar = new()
        {
            Dock = DockStyle.Top,
            Height = 36,
            BackColor = Color.White
        };

        stepLabels = new Label[steps.Length];
        // Splits 600 pixels evenly among the steps: with five steps each slot is 120 px, so labels
        // start at x = 10, 130, 250, 370 and 490 and are 110 px wide, leaving a 10 px gap between
        // them.
        int labelWidth = 600 / steps.Length;
        for (int i = 0; i < steps.Length; i++)
        {
            stepLabels[i] = new Label
            {
                Text = $"{i + 1}. {steps[i]}",
                Location = new Point(i * labelWidth + 10, 9),
                Size = new Size(labelWidth - 10, 18),
                Font = new Font("微软雅黑", 9f),
                ForeColor = Color.FromArgb(180, 180, 180),
                TextAlign = ContentAlignment.MiddleCenter
            };
            stepBar.Controls.Add(stepLabels[i]);
        }
        Controls.Add(stepBar);

        // ===== 构建各页面 =====
        BuildPages();

        // 底部按钮区
        BuildBottomBar();

        // 显示第一页
        ShowPage(0);
    }

    /// <summary>
    /// All five panels share one location and size, so they overlap, and only the Visible flags set
    /// in ShowPage decide which one shows. Controls that later code reads (install folder, shortcut
    /// checkboxes, progress bar, status label) are kept in fields; the rest stay local.
    /// </summary>
    private void BuildPages()
    {
        // 106 is the 70-pixel header plus the 36-pixel step bar, so each page starts just under
        // both.
        int pageTop = 106;
        int pageHeight = 290;

        // === 第1页：欢迎 ===
        pageWelcome = new Panel { Location = new Point(0, pageTop), Size = new Size(620, pageHeight), BackColor = Color.Transparent };

        Label welcomeTitle = new()
        {
            Text = "欢迎使用安装向导",
            Font = new Font("微软雅黑", 14f, FontStyle.Bold),
            ForeColor = Color.FromArgb(40, 40, 40),
            Location = new Point(40, 30),
            AutoSize = true
        };
        Label welcomeDesc = new()
        {
            Text = "本向导将引导您完成 湖州三叶电脑硬件管家 的安装。\n\n" +
                   "在开始安装之前，建议关闭其他正在运行的程序。\n\n" +
                   "点击「下一步」继续，或点击「取消」退出安装向导。",
            ForeColor = Color.FromArgb(80, 80, 80),
            Location = new Point(40, 70),
            Size = new Size(540, 120),
            Font = new Font("微软雅黑", 10f)
        };
        GroupBox welcomeNote = new()
        {
            Text = " 软件功能 ",
            Location = new Point(40, 180),
            Size = new Size(540, 90),
            ForeColor = Color.FromArgb(0, 120, 215),
            Font = new Font("微软雅黑", 9f, FontStyle.Bold),
            BackColor = Color.Transparent
        };
        Label noteLabel = new()
        {
            Text = "• CPU / 主板 / 内存 / 硬盘 / 显卡 / 显示器 硬件检测\n" +
                   "• 一键推送配置信息到云端（6位随机码查询）\n" +
                   "• 集成 CPU-Z / GPU-Z / TM5 / FurMark / OCCT 等工具入口",
            ForeColor = Color.FromArgb(80, 80, 80),
            Location = new Point(12, 22),
            Size = new Size(516, 60),
            Font = new Font("微软雅黑", 9f)
        };
        welcomeNote.Controls.Add(noteLabel);

        pageWelcome.Controls.AddRange(new Control[] { welcomeTitle, welcomeDesc, welcomeNote });

        // === 第2页：安装目录 ===
        pageDir = new Panel { Location = new Point(0, pageTop), Size = new Size(620, pageHeight), BackColor = Color.Transparent };

        Label dirTitle = new()
        {
            Text = "选择安装位置",
            Font = new Font("微软雅黑", 14f, FontStyle.Bold),
            ForeColor = Color.FromArgb(40, 40, 40),
            Location = new Point(40, 30),
            AutoSize = true
        };
        Label dirDesc = new()
        {
            Text = "请选择要将 湖州三叶电脑硬件管家 安装到的文件夹。",
            ForeColor = Color.FromArgb(80, 80, 80),
            Location = new Point(40, 60),
            AutoSize = true,
            Font = new Font("微软雅黑", 10f)
        };
        Label dirLabel = new()
        {
            Text = "安装目录：",
            ForeColor = Color.FromArgb(60, 60, 60),
            Location = new Point(40, 100),
            AutoSize = true,
            Font = new Font("微软雅黑", 10f)
        };
        // This text is the only record of the install path: DoInstall reads it when Install is
        // pressed and the finish step reads it again to launch the program.
        txtInstallDir = new TextBox
        {
            Location = new Point(40, 124),
            Size = new Size(420, 28),
            Font = new Font("微软雅黑", 10f),
            Text = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), DefaultFolder)
        };
        Button btnBrowse = new()
        {
            Text = "浏览...",
            Location = new Point(470, 123),
            Size = new Size(90, 30),
            BackColor = Color.White,
            ForeColor = Color.FromArgb(60, 60, 60),
            FlatStyle = FlatStyle.Flat,
            Font = new Font("微软雅黑", 9.5f),
            Cursor = Cursors.Hand
        };
        btnBrowse.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
        // The dialog opens at the current text. On OK the default folder name is appended to the
        // chosen folder, so picking D:\Apps yields that name under D:\Apps. On cancel the text is
        // left as it was. The dialog is disposed when the handler returns.
        btnBrowse.Click += (s, e) =>
        {
            using var dlg = new FolderBrowserDialog
            {
                Description = "选择安装目录",
                SelectedPath = txtInstallDir.Text
            };
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                txtInstallDir.Text = System.IO.Path.Combine(dlg.SelectedPath, DefaultFolder);
            }
        };
        Label spaceHint = new()
        {
            Text = "所需空间：约 50MB（不含工具模块包）",
            ForeColor = Color.FromArgb(120, 120, 120),
            Location = new Point(40, 165),
            AutoSize = true,
            Font = new Font("微软雅黑", 9f)
        };
        Label tipLabel = new()
        {
            Text = "提示：如果您的电脑有多个硬盘，建议安装到SSD以获得更快的启动速度。",
            ForeColor = Color.FromArgb(150, 150, 150),
            Location = new Point(40, 200),
            Size = new Size(540, 40),
            Font = new Font("微软雅黑", 9f)
        };

        pageDir.Controls.AddRange(new Control[] { dirTitle, dirDesc, dirLabel, txtInstallDir, btnBrowse, spaceHint, tipLabel });

        // === 第3页：选择组件 ===
        pageComponents = new Panel { Location = new Point(0, pageTop), Size = new Size(620, pageHeight), BackColor = Color.Transparent };

        Label compTitle = new()
        {
            Text = "选择附加选项",
            Font = new Font("微软雅黑", 14f, FontStyle.Bold),
            ForeColor = Color.FromArgb(40, 40, 40),
            Location = new Point(40, 30),
            AutoSize = true
        };
        Label compDesc = new()
        {
            Text = "请选择您需要安装的附加选项：",
            ForeColor = Color.FromArgb(80, 80, 80),
            Location = new Point(40, 60),
            AutoSize = true,
            Font = new Font("微软雅黑", 10f)
        };

        // Both shortcut options start checked and are read only when DoInstall runs. chkStartMenu
        // also decides whether CreateUninstaller adds an uninstall shortcut.
        chkDesktopShortcut = new CheckBox
        {
            Text = "  创建桌面快捷方式",
            Location = new Point(50, 100),
            Size = new Size(300, 24),
            Font = new Font("微软雅黑", 10f),
            ForeColor = Color.FromArgb(60, 60, 60),
            Checked = true,
            BackColor = Color.Transparent
        };
        chkStartMenu = new CheckBox
        {
            Text = "  创建开始菜单快捷方式",
            Location = new Point(50, 135),
            Size = new Size(300, 24),
            Font = new Font("微软雅黑", 10f),
            ForeColor = Color.FromArgb(60, 60, 60),
            Checked = true,
            BackColor = Color.Transparent
        };
        Label compHint = new()
        {
            Text = "提示：工具模块包可在软件内点击「下载模块」按钮手动下载。",
            ForeColor = Color.FromArgb(150, 150, 150),
            Location = new Point(50, 180),
            Size = new Size(520, 40),
            Font = new Font("微软雅黑", 9f)
        };

        pageComponents.Controls.AddRange(new Control[] { compTitle, compDesc, chkDesktopShortcut, chkStartMenu, compHint });

        // === 第4页：安装中 ===
        pageInstall = new Panel { Location = new Point(0, pageTop), Size = new Size(620, pageHeight), BackColor = Color.Transparent };

        Label installTitle = new()
        {
            Text = "正在安装",
            Font = new Font("微软雅黑", 14f, FontStyle.Bold),
            ForeColor = Color.FromArgb(40, 40, 40),
            Location = new Point(40, 40),
            AutoSize = true
        };
        lblInstallStatus = new Label
        {
            Text = "正在准备安装...",
            ForeColor = Color.FromArgb(0, 120, 215),
            Location = new Point(40, 80),
            Size = new Size(540, 20),
            Font = new Font("微软雅黑", 10f)
        };
        // The range is 0–100. DoInstall sets fixed checkpoints and moves the bar within 15–70
        // during the main file copy.
        progressBar = new ProgressBar
        {
            Location = new Point(40, 110),
            Size = new Size(540, 28),
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            Style = ProgressBarStyle.Continuous
        };
        Label installHint = new()
        {
            Text = "安装过程可能需要几分钟，请耐心等待...",
            ForeColor = Color.FromArgb(150, 150, 150),
            Location = new Point(40, 150),
            AutoSize = true,
            Font = new Font("微软雅黑", 9f)
        };

        pageInstall.Controls.AddRange(new Control[] { installTitle, lblInstallStatus, progressBar, installHint });

        // === 第5页：完成 ===
        pageFinish = new Panel { Location = new Point(0, pageTop), Size = new Size(620, pageHeight), BackColor = Color.Transparent };

        Label finishTitle = new()
        {
            Text = "✓ 安装完成",
            Font = new Font("微软雅黑", 16f, FontStyle.Bold),
            ForeColor = Color.FromArgb(0, 160, 0),
            Location = new Point(40, 50),
            AutoSize = true
        };
        Label finishDesc = new()
        {
            Text = "湖州三叶电脑硬件管家 已成功安装到您的计算机。\n\n" +
                   "您可以通过桌面快捷方式或开始菜单启动程序。",
            ForeColor = Color.FromArgb(80, 80, 80),
            Location = new Point(40, 95),
            Size = new Size(540, 80),
            Font = new Font("微软雅黑", 10f)
        };
        // Not kept in a field. BtnNext_Click finds it among pageFinish's controls by this Tag
        // value, so the tag and the lookup must stay the same text.
        CheckBox chkLaunch = new()
        {
            Text = "  立即启动 湖州三叶电脑硬件管家",
            Location = new Point(50, 190),
            Size = new Size(300, 24),
            Font = new Font("微软雅黑", 10f),
            ForeColor = Color.FromArgb(60, 60, 60),
            Checked = true,
            BackColor = Color.Transparent,
            Tag = "launch"
        };

        pageFinish.Controls.Add(chkLaunch);
        pageFinish.Controls.AddRange(new Control[] { finishTitle, finishDesc });

        // 将所有页面添加到窗体
        Controls.AddRange(new Control[] { pageWelcome, pageDir, pageComponents, pageInstall, pageFinish });
    }

    private void BuildBottomBar()
    {
        Panel bottomBar = new()
        {
            Dock = DockStyle.Bottom,
            Height = 54,
            BackColor = Color.White
        };

        btnCancel = new Button
        {
            Text = "取消",
            Location = new Point(510, 12),
            Size = new Size(85, 32),
            BackColor = Color.FromArgb(240, 240, 240),
            ForeColor = Color.FromArgb(80, 80, 80),
            FlatStyle = FlatStyle.Flat,
            Font = new Font("微软雅黑", 10f),
            Cursor = Cursors.Hand
        };
        btnCancel.FlatAppearance.BorderSize = 0;
        // Ends the whole application at once. ShowPage disables and hides this button from the
        // install page on, so it can't interrupt a running install.
        btnCancel.Click += (s, e) => Application.Exit();

        btnBack = new Button
        {
            Text = "上一步",
            Location = new Point(330, 12),
            Size = new Size(85, 32),
            BackColor = Color.White,
            ForeColor = Color.FromArgb(80, 80, 80),
            FlatStyle = FlatStyle.Flat,
            Font = new Font("微软雅黑", 10f),
            Cursor = Cursors.Hand,
            Enabled = false
        };
        btnBack.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
        // Goes to the previous index. ShowPage enables Back only on pages 1 and 2, so the index
        // never drops below 0 and the wizard never goes back from the install or finish page.
        btnBack.Click += (s, e) => ShowPage(currentStep - 1);

        btnNext = new Button
        {
            Text = "下一步",
            Location = new Point(420, 12),
            Size = new Size(85, 32),
            BackColor = Color.FromArgb(0, 120, 215),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("微软雅黑", 10f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        btnNext.FlatAppearance.BorderSize = 0;
        // What Next does depends on currentStep: advance, start the install, or finish and exit.
        btnNext.Click += BtnNext_Click;

        bottomBar.Controls.AddRange(new Control[] { btnCancel, btnBack, btnNext });
        Controls.Add(bottomBar);
    }

    /// <summary>
    /// Needs every page panel, step label and button to exist, which is why the constructor calls
    /// it only after BuildPages and BuildBottomBar.
    /// </summary>
    private void ShowPage(int step)
    {
        currentStep = step;
        pageWelcome.Visible = step == 0;
        pageDir.Visible = step == 1;
        pageComponents.Visible = step == 2;
        pageInstall.Visible = step == 3;
        pageFinish.Visible = step == 4;

        // 更新步骤标签样式
        for (int i = 0; i < stepLabels.Length; i++)
        {
            // Earlier steps only have their color changed and keep the font they had, so a label
            // that was bold while current stays bold once passed. For example, going from 0 to 1
            // leaves label 0 green and bold.
            if (i < step)
            {
                stepLabels[i].ForeColor = Color.FromArgb(0, 160, 0); // 完成：绿色
            }
            else if (i == step)
            {
                stepLabels[i].ForeColor = Color.FromArgb(0, 120, 215); // 当前：蓝色
                stepLabels[i].Font = new Font("微软雅黑", 9f, FontStyle.Bold);
            }
            else
            {
                stepLabels[i].ForeColor = Color.FromArgb(180, 180, 180); // 未开始：灰色
                stepLabels[i].Font = new Font("微软雅黑", 9f);
            }
        }

        // Back is usable only on pages 1 and 2, and Cancel only on pages 0 to 2. From the install
        // page on, neither can be used.
        btnBack.Enabled = step > 0 && step < 3;
        btnCancel.Enabled = step < 3;

        // Page 0 sets only the text and leaves visibility as it was. The buttons start visible,
        // and page 0 can only be reached by Back from page 1, whose branch shows all three
        // buttons.
        if (step == 0)
        {
            btnNext.Text = "下一步";
        }
        else if (step == 2)
        {
            btnNext.Text = "安装";
            btnNext.Visible = true;
            btnBack.Visible = true;
            btnCancel.Visible = true;
        }
        else if (step == 3)
        {
            // Hiding all three buttons means nothing can be clicked while DoInstall runs on this
            // page.
            btnNext.Visible = false;
            btnBack.Visible = false;
            btnCancel.Visible = false;
        }
        else if (step == 4)
        {
            // Next becomes the finish button. Back and Cancel are hidden because the install has
            // already happened.
            btnNext.Text = "完成";
            btnNext.Visible = true;
            btnBack.Visible = false;
            btnCancel.Visible = false;
        }
        else
        {
            btnNext.Text = "下一步";
            btnNext.Visible = true;
            btnBack.Visible = true;
            btnCancel.Visible = true;
        }
    }

    /// <summary>
    /// This is async void because it is an event handler. It is never reached on page 3, since Next
    /// is hidden there.
    /// </summary>
    private async void BtnNext_Click(object? sender, EventArgs e)
    {
        if (currentStep == 2)
        {
            // 开始安装
            ShowPage(3);
            // ShowPage(3) runs first so the buttons are hidden before any file is written.
            // DoInstall moves on to page 4 itself, or back to page 1 or 2, so nothing has to
            // follow the await.
            await DoInstall();
        }
        else if (currentStep == 4)
        {
            // 完成，退出安装程序
            var launchCheck = pageFinish.Controls.OfType<CheckBox>().FirstOrDefault(c => c.Tag?.ToString() == "launch");
            // launchCheck is null if no checkbox carries the tag, and the == true test then treats
            // that the same as unchecked.
            if (launchCheck?.Checked == true)
            {
                string exePath = System.IO.Path.Combine(txtInstallDir.Text, AppExe);
                // If the executable isn't at that path, launching is skipped without a message and
                // the installer still exits below.
                if (System.IO.File.Exists(exePath))
                {
                    // Started through the shell with the install folder as working directory, the
                    // same working directory the shortcuts get.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exePath)
                    {
                        WorkingDirectory = txtInstallDir.Text,
                        UseShellExecute = true
                    });
                }
            }
            // Exits whether or not the program was launched.
            Application.Exit();
        }
        else
        {
            // Reached only on pages 0 and 1, so Next steps 0 → 1 → 2.
            ShowPage(currentStep + 1);
        }
    }

    /// <summary>
    /// Runs on the UI thread, so each status change is followed by DoEvents to let the label and
    /// bar repaint. Progress checkpoints are 5, 15, 15–70 during the copy, 72, 80, 84, 90 and 100.
    /// Any exception in the try ends in the catch: a message box, then back to the options page so
    /// Install can be pressed again. Files already written are left in place.
    /// </summary>
    private async Task DoInstall()
    {
        string installDir = txtInstallDir.Text.Trim();
        // A path made only of spaces is empty after Trim. The wizard returns to the folder page
        // without touching the disk.
        if (string.IsNullOrEmpty(installDir))
        {
            MessageBox.Show("请选择有效的安装目录！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            ShowPage(1);
            return;
        }

        try
        {
            lblInstallStatus.Text = "正在创建安装目录...";
            progressBar.Value = 5;
            // Without DoEvents the new text and bar value would not be drawn until the UI thread
            // is free again.
            Application.DoEvents();

            // 创建目录
            if (!System.IO.Directory.Exists(installDir))
            {
                System.IO.Directory.CreateDirectory(installDir);
            }

            lblInstallStatus.Text = "正在释放程序文件...";
            progressBar.Value = 15;
            Application.DoEvents();

            // 从嵌入资源中释放 exe
            string exePath = System.IO.Path.Combine(installDir, AppExe);
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // A manifest resource name is the default namespace plus the embedded file name. It is
            // null when nothing is embedded under that name, and the throw below then lands in the
            // catch.
            using (var resStream = assembly.GetManifestResourceStream("BradeTix.app.exe"))
            {
                if (resStream == null)
                    throw new Exception("安装包数据损坏，找不到嵌入的程序文件。");

                // FileMode.Create replaces an existing file, so running the install again
                // overwrites the executable.
                using var fs = new System.IO.FileStream(exePath, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                byte[] buffer = new byte[65536];
                long total = resStream.Length;
                long written = 0;
                int read;
                while ((read = await resStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await fs.WriteAsync(buffer, 0, read);
                    written += read;
                    // Maps bytes written onto 15–70. For total = 20 MiB and written = 10 MiB:
                    // 10·55/20 = 27 (integer division), so the bar shows 42. The math is done in
                    // long, so written·55 can't overflow an int.
                    int percent = (int)(15 + (written * 55 / total));
                    progressBar.Value = Math.Min(percent, 70);

                    // True about once per 5 MiB. With full 64 KiB reads, written reaches 5,242,880
                    // after 80 reads, and 5,242,880 % 5,242,880 = 0 is less than 65,536. Most
                    // other reads leave a remainder of 65,536 or more and skip the redraw.
                    if (written % (1024 * 1024 * 5) < buffer.Length) // 5MB 刷新
                    {
                        // Integer division shows whole MiB, so 5,242,880 bytes shows as 5.
                        lblInstallStatus.Text = $"正在释放程序文件... {written / 1024 / 1024}MB / {total / 1024 / 1024}MB";
                        Application.DoEvents();
                    }
                }
            }

            lblInstallStatus.Text = "正在释放解压工具...";
            progressBar.Value = 72;
            Application.DoEvents();

            // 同时释放 7z.exe（如果嵌入了）
            using (var resStream = assembly.GetManifestResourceStream("BradeTix.7z.exe"))
            {
                // This resource is optional. If it isn't embedded it is skipped without error, and
                // when present it is copied without progress updates.
                if (resStream != null)
                {
                    using var fs = new System.IO.FileStream(System.IO.Path.Combine(installDir, "7z.exe"),
                        System.IO.FileMode.Create, System.IO.FileAccess.Write);
                    await resStream.CopyToAsync(fs);
                }
            }

            // 创建快捷方式
            if (chkStartMenu.Checked)
            {
                lblInstallStatus.Text = "正在创建开始菜单快捷方式...";
                progressBar.Value = 80;
                Application.DoEvents();

                // SpecialFolder.StartMenu is the current user's Start Menu, and the shortcut goes
                // into a folder under its Programs folder named after AppName.
                string startMenuDir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                    "Programs", AppName);

                if (!System.IO.Directory.Exists(startMenuDir))
                    System.IO.Directory.CreateDirectory(startMenuDir);

                CreateShortcut(
                    System.IO.Path.Combine(startMenuDir, "湖州三叶电脑硬件管家.lnk"),
                    exePath, installDir);
            }

            if (chkDesktopShortcut.Checked)
            {
                lblInstallStatus.Text = "正在创建桌面快捷方式...";
                progressBar.Value = 84;
                Application.DoEvents();

                // The desktop shortcut goes straight on the current user's desktop, with no
                // subfolder.
                CreateShortcut(
                    System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                        "湖州三叶电脑硬件管家.lnk"),
                    exePath, installDir);
            }

            // CreateUninstaller has no try of its own, so a failure writing the script ends in the
            // catch below like any other install error.
            lblInstallStatus.Text = "正在创建卸载程序...";
            progressBar.Value = 90;
            Application.DoEvents();

            // 创建卸载脚本
            CreateUninstaller(installDir);

            progressBar.Value = 100;
            lblInstallStatus.Text = "安装完成！";
            Application.DoEvents();

            // Keeps the 100% state on screen for half a second before the page switches. The UI
            // thread is blocked during that time.
            System.Threading.Thread.Sleep(500);
            ShowPage(4);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"安装失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Page 2 shows all the buttons again with Next labeled Install, ready for a retry.
            ShowPage(2);
        }
    }

    /// <summary>
    /// Creates the .lnk through the WScript.Shell COM object, found by ProgID and called late-bound
    /// through dynamic; nothing is written until Save. The empty catch swallows any failure,
    /// including a missing ProgID, so the install goes on without that shortcut.
    /// </summary>
    private void CreateShortcut(string shortcutPath, string targetPath, string workingDir)
    {
        try
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"))!;
            dynamic shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = targetPath;
            shortcut.WorkingDirectory = workingDir;
            // The icon is taken from the target file itself. For the uninstall shortcut that
            // target is the batch file.
            shortcut.IconLocation = targetPath;
            shortcut.Save();
        }
        catch { }
    }

    private void CreateUninstaller(string installDir)
    {
        // The script is written inside the install folder, so the folder it removes also contains
        // the script.
        string batPath = System.IO.Path.Combine(installDir, "uninstall.bat");
        // Doubling % keeps cmd from reading part of the path as a variable. A folder named C:\a%b
        // becomes C:\a%%b in the script, which cmd reads back as C:\a%b.
        string batDir = installDir.Replace("%", "%%");
        // chcp 65001 switches the console to UTF-8 so the Chinese names in this script are read
        // correctly. The two-second wait and the taskkill come before rmdir because a running exe
        // keeps its file locked. This script lives in the folder it removes. It first leaves that
        // folder, which the shortcut and Explorer make its working directory and which can't be
        // removed while it is one. cmd reads a batch file a line at a time while it runs, so
        // everything from that rmdir on stands in one ( ) block, which cmd reads whole before
        // running it; the shortcut removals and the last lines still run once the script is gone.
        // The start-menu and desktop paths here must match the folder and .lnk names used in
        // DoInstall. AppName is the same text as the shortcut file name, so
        // changing either one means changing both.
        string batContent = $"@echo off\nchcp 65001 >nul\necho 正在卸载 {AppName}...\necho.\ntimeout /t 2 /nobreak >nul\ntaskkill /f /im \"{AppExe}\" 2>nul\ncd /d \"%TEMP%\"\n(\nrmdir /s /q \"{batDir}\"\ndel /q \"%APPDATA%\\Microsoft\\Windows\\Start Menu\\Programs\\{AppName}\" 2>nul\nrmdir /s /q \"%APPDATA%\\Microsoft\\Windows\\Start Menu\\Programs\\{AppName}\" 2>nul\ndel /q \"%USERPROFILE%\\Desktop\\{AppName}.lnk\" 2>nul\necho.\necho 卸载完成！\ntimeout /t 3 /nobreak >nul\n)";
        // Written without a byte-order mark, because cmd would read those bytes as part of the
        // first line's command.
        System.IO.File.WriteAllText(batPath, batContent, new System.Text.UTF8Encoding(false));

        // 开始菜单添加卸载快捷方式
        if (chkStartMenu.Checked)
        {
            // The uninstall shortcut goes in the same Start Menu folder as the program shortcut
            // and only when that option is checked. It points at the batch file with the install
            // folder as working directory, and a failure to create it is ignored like any other
            // shortcut failure.
            string startMenuDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                "Programs", AppName);
            if (!System.IO.Directory.Exists(startMenuDir))
                System.IO.Directory.CreateDirectory(startMenuDir);
            CreateShortcut(System.IO.Path.Combine(startMenuDir, "卸载 湖州三叶电脑硬件管家.lnk"),
                batPath, installDir);
        }
    }
}
