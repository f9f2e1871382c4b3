/*
 * Runs a one-window setup dialog that starts an installation on a worker task and then launches
 * the installed executable. SetupForm creates one SetupRun for each install attempt. Closing the
 * window can cancel that run only until BeginInstall marks it committed. After that, cancel
 * requests are refused. Progress reports come back through a Progress<SetupStatus> created on the
 * UI thread, which updates the label, cancel button and meter. After a success the returned
 * executable path is kept, so later clicks of the install button open that file instead of
 * installing again.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Immutable progress report. A negative Percent asks for a marquee meter, and Installing set to
/// true disables the cancel button.
/// </summary>
internal sealed class SetupStatus
{
    internal readonly string Text;
    internal readonly int Percent;
    internal readonly bool Installing;
    internal SetupStatus(string text, int percent, bool installing = false)
    {
        Text = text;
        Percent = percent;
        Installing = installing;
    }
}

internal sealed class SetupRun : IDisposable
{
    /// <summary>
    /// Guards the committed flag and the cancel call together, so TryCancel and BeginInstall cannot
    /// interleave: either the cancel lands first and BeginInstall throws, or the commit lands first
    /// and TryCancel returns false.
    /// </summary>
    private readonly object gate = new object();
    private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
    private bool committed;

    internal CancellationToken Token
    {
        get { return cancellation.Token; }
    }

    /// <summary>
    /// Returns false once the run is committed, which tells the caller that cancelling is no longer
    /// possible.
    /// </summary>
    internal bool TryCancel()
    {
        lock (gate)
        {
            if (committed) return false;
            cancellation.Cancel();
            return true;
        }
    }

    /// <summary>
    /// Throws OperationCanceledException if a cancel already happened. Otherwise it marks the point
    /// after which cancel requests are refused.
    /// </summary>
    internal void BeginInstall()
    {
        lock (gate)
        {
            Token.ThrowIfCancellationRequested();
            committed = true;
        }
    }

    public void Dispose()
    {
        cancellation.Dispose();
    }
}

internal sealed class SetupForm : Form
{
    private readonly Label status;
    private readonly ProgressBar meter;
    private readonly Button install;
    private readonly Button cancel;
    /// <summary>
    /// Non-null while an install is in flight. The click handler uses it to reject a second start,
    /// and FormClosing uses it to turn a close into a cancel request.
    /// </summary>
    private SetupRun running;
    /// <summary>
    /// Path returned by a successful install. Once it is set, the install button opens this file
    /// instead of installing.
    /// </summary>
    private string completedExe;

    internal SetupForm()
    {
        Text = "微信添加助手安装程序";
        Font = new Font("Microsoft YaHei UI", 9F);
        AutoScaleMode = AutoScaleMode.Font;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false; MinimizeBox = false;
        ClientSize = new Size(520, 247);

        TableLayoutPanel layout = new TableLayoutPanel{ Dock = DockStyle.Fill, Padding = new Padding(24, 14, 24, 16), ColumnCount = 1, RowCount = 5};
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 25F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 39F));
        layout.Controls.Add(new Label{ Text = "安装微信添加助手", Font = new Font(Font.FontFamily, 16F, FontStyle.Bold), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        layout.Controls.Add(new Label{ Text = "直接安装 2.1.9，无需解压或输入命令。若检测到已下载的同版安装包，将直接使用。联系人和添加进度不会被覆盖。", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 1);
        status = new Label{ Text = "请先关闭正在运行的微信添加助手。", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }; layout.Controls.Add(status, 0, 2);
        meter = new ProgressBar{ Dock = DockStyle.Fill, Height = 18 }; layout.Controls.Add(meter, 0, 3);
        FlowLayoutPanel buttons = new FlowLayoutPanel{ Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        cancel = new Button{Text = "关闭", Width = 80, Height = 28}; install = new Button{ Text = "安装并打开", Width = 118, Height = 28 };
        buttons.Controls.Add(cancel); buttons.Controls.Add(install); layout.Controls.Add(buttons, 0, 4);
        Controls.Add(layout); AcceptButton = install;

        install.Click += OnInstall;
        cancel.Click += delegate { Close(); };
        // While a run is active, closing is always vetoed and only a cancel is attempted. The user
        // must close again after the run ends.
        FormClosing += delegate(object sender, FormClosingEventArgs e)
        {
            if (running == null) return;
            e.Cancel = true;
            if (running.TryCancel()) { status.Text = "正在取消…"; cancel.Enabled = false; }
        };
    }

    private async void OnInstall(object sender, EventArgs args)
    {
        if (running != null) return;
        if (completedExe != null) { TryOpen(); return; }
        SetupRun operation = new SetupRun();
        running = operation;
        install.Enabled = false; cancel.Text = "取消";
        // Drops reports from a run that is no longer current or was cancelled. Reports are posted
        // asynchronously, so without this check a late one could overwrite the final or cancelled
        // status.
        Progress<SetupStatus> progress = new Progress<SetupStatus>(delegate(SetupStatus value)
        {
            if (running != operation || operation.Token.IsCancellationRequested) return;
            status.Text = value.Text;
            cancel.Enabled = !value.Installing;
            // For example, Percent -1 shows a moving marquee and leaves Value untouched, while
            // Percent 40 switches to a continuous bar at 40.
            meter.Style = value.Percent < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            if (value.Percent >= 0) meter.Value = value.Percent;
        });
        try
        {
            // The result is the executable path. Any exception, including one caused by
            // cancellation, is caught below.
            completedExe = await Task.Run(() => Setup.InstallAsync(progress, operation));
            status.Text = "安装版已就绪。"; 
        }
        catch (Exception exception)
        {
            // Cancellation is detected from the token rather than from the exception type. Any
            // failure after a cancel request is therefore shown as cancelled, with no message box.
            if (operation.Token.IsCancellationRequested) status.Text = "已取消。";
            else
            {
                status.Text = "安装未完成。";
                MessageBox.Show(this, exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        finally
        {
            // Resets the controls whether the install succeeded or failed. The meter ends at 100
            // on success and at 0 otherwise.
            running = null; operation.Dispose(); install.Enabled = true; cancel.Enabled = true; cancel.Text = "关闭"; meter.Style = ProgressBarStyle.Continuous; meter.Value = completedExe == null ? 0 : 100;
        }
        if (completedExe != null) { install.Text = "打开软件"; TryOpen(); }
    }

    private void TryOpen()
    {
        try
        {
            // With UseShellExecute false the file is started directly, using its own folder as the
            // working directory. The Process object is disposed at once, without waiting for the
            // program.
            using (Process process = Process.Start(new ProcessStartInfo{ FileName = completedExe, WorkingDirectory = Path.GetDirectoryName(completedExe), UseShellExecute = false }))
            {
                if (process == null) throw new InvalidOperationException("未能打开安装版。");
            }
            // The dialog closes only after a successful start. On failure it stays open so the
            // button can try again.
            Close();
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "安装版已就绪，但未能打开。可从桌面或开始菜单打开微信添加助手。\n\n" + exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}

internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new SetupForm());
    }
}
