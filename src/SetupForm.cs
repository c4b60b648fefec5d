/*
 * Window that starts the installer when first shown, mirrors its progress reports into two labels
 * and a bar, and switches one button between cancel and retry. running guards against a second
 * start and tells the close handler whether to ask; completed lets the form close without asking
 * after success. Each run gets a fresh CancellationTokenSource, disposed in finally, and a cancel
 * or failure leaves the form open for another try.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class SetupForm : Form
{
    private readonly Label statusLabel;
    private readonly Label detailLabel;
    private readonly ProgressBar progressBar;
    private readonly Button actionButton;
    private CancellationTokenSource cancellation;
    private bool running;
    private bool completed;

    public SetupForm()
    {
        Text = "경복궁 월드 설치 및 패치";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(620, 365);
        MinimumSize = new Size(620, 365);
        MaximizeBox = false;
        BackColor = Color.FromArgb(24, 23, 22);
        ForeColor = Color.FromArgb(244, 239, 227);
        Font = new Font("Malgun Gothic", 9F);

        // Any failure to read the executable's icon is ignored and the default icon stays.
        try
        {
            var icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (icon != null) Icon = icon;
        }
        catch { }

        var eyebrow = new Label { AutoSize = true, Text = "PLUM HERITAGE WORLDS", ForeColor = Color.FromArgb(194, 150, 90), Font = new Font("Segoe UI", 9F, FontStyle.Bold), Location = new Point(38, 30) };
        Controls.Add(eyebrow);
        var title = new Label { AutoSize = true, Text = "경복궁 월드", Font = new Font("Malgun Gothic", 23F, FontStyle.Bold), Location = new Point(34, 54) };
        Controls.Add(title);
        var subtitle = new Label { AutoSize = false, Size = new Size(540, 42), Text = "기존 버전은 자동으로 찾아 빠르게 패치하고, 처음 설치하는 경우 전체 클라이언트를 받습니다.", ForeColor = Color.FromArgb(190, 185, 176), Location = new Point(39, 105) };
        Controls.Add(subtitle);

        statusLabel = new Label { AutoSize = false, Size = new Size(540, 28), Text = "설치를 준비하고 있습니다...", Font = new Font("Malgun Gothic", 11F, FontStyle.Bold), Location = new Point(39, 167) };
        Controls.Add(statusLabel);
        detailLabel = new Label { AutoEllipsis = true, AutoSize = false, Size = new Size(540, 24), Text = "잠시만 기다려 주세요.", ForeColor = Color.FromArgb(163, 158, 149), Location = new Point(39, 198) };
        Controls.Add(detailLabel);
        progressBar = new ProgressBar { Size = new Size(540, 16), Location = new Point(39, 235), Minimum = 0, Maximum = 100, Style = ProgressBarStyle.Marquee };
        Controls.Add(progressBar);
        var note = new Label { AutoSize = false, Size = new Size(395, 42), Text = "완료되면 바탕화면에 경복궁 아이콘을 만들고 게임을 바로 실행합니다.", ForeColor = Color.FromArgb(190, 185, 176), Location = new Point(39, 282) };
        Controls.Add(note);

        actionButton = new Button { Text = "취소", FlatStyle = FlatStyle.Flat, Size = new Size(128, 42), Location = new Point(451, 275), Cursor = Cursors.Hand };
        actionButton.FlatAppearance.BorderColor = Color.FromArgb(143, 101, 54);
        actionButton.BackColor = Color.FromArgb(92, 55, 31);
        actionButton.ForeColor = Color.White;
        actionButton.Click += ActionButtonClick;
        Controls.Add(actionButton);

        // Starting on Shown means the first progress reports land in a visible window.
        Shown += (_, __) => BeginOperation();
        FormClosing += SetupFormClosing;
    }

    private async void BeginOperation()
    {
        if (running) return;
        running = true;
        completed = false;
        actionButton.Text = "취소";
        actionButton.Enabled = true;
        cancellation = new CancellationTokenSource();
        // Created on the UI thread, so reports made inside Task.Run are posted back to this thread
        // before UpdateProgress touches the controls.
        var progress = new Progress<ProgressInfo>(UpdateProgress);
        try
        {
            var engine = new InstallerEngine();
            var result = await engine.RunAsync(progress, cancellation.Token);
            completed = true;
            // Called directly because the await resumed on the UI thread.
            UpdateProgress(new ProgressInfo(result.Patched ? "패치가 완료되었습니다." : "설치가 완료되었습니다.", "경복궁 월드를 실행합니다.", 100, false));
            if (!string.IsNullOrEmpty(result.ShortcutWarning))
            {
                MessageBox.Show(result.ShortcutWarning, "경복궁 월드", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // completed is already true, so the Close below passes the closing handler without a
            // prompt.
            InstallerEngine.LaunchClient(result.ClientRoot);
            await Task.Delay(900);
            Close();
        }
        catch (OperationCanceledException)
        {
            // The partial archive is kept by Download, so a retry resumes from its length.
            UpdateProgress(new ProgressInfo("설치가 중단되었습니다.", "다시 시도하면 받은 부분부터 이어서 진행합니다.", 0, false));
            actionButton.Text = "다시 시도";
            actionButton.Enabled = true;
        }
        catch (Exception ex)
        {
            UpdateProgress(new ProgressInfo("설치를 완료하지 못했습니다.", FriendlyError(ex), 0, false));
            actionButton.Text = "다시 시도";
            actionButton.Enabled = true;
            MessageBox.Show(FriendlyError(ex) + "\r\n\r\n설치 프로그램을 다시 실행하면 다운로드를 이어받습니다.", "경복궁 월드 설치 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            running = false;
            // Nulled after disposal so the button and closing handlers skip Cancel once no run is
            // active.
            if (cancellation != null) { cancellation.Dispose(); cancellation = null; }
        }
    }

    private void UpdateProgress(ProgressInfo info)
    {
        statusLabel.Text = info.Status;
        detailLabel.Text = info.Detail;
        if (info.Indeterminate)
        {
            progressBar.Style = ProgressBarStyle.Marquee;
        }
        else
        {
            progressBar.Style = ProgressBarStyle.Continuous;
            // Clamped because ProgressBar.Value throws outside Minimum and Maximum.
            progressBar.Value = Math.Max(0, Math.Min(100, info.Percent));
        }
    }

    /// <summary>
    /// The same button cancels a running operation and retries otherwise; it stays disabled after a
    /// cancel until the run ends and re-enables it.
    /// </summary>
    private void ActionButtonClick(object sender, EventArgs e)
    {
        if (running)
        {
            if (cancellation != null) cancellation.Cancel();
            actionButton.Enabled = false;
            statusLabel.Text = "안전하게 중단하고 있습니다...";
        }
        else
        {
            BeginOperation();
        }
    }

    private void SetupFormClosing(object sender, FormClosingEventArgs e)
    {
        // An idle or finished form closes without asking.
        if (!running || completed) return;
        var result = MessageBox.Show("설치를 중단할까요? 다음 실행 때 다운로드를 이어받을 수 있습니다.", "경복궁 월드", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (result != DialogResult.Yes)
        {
            e.Cancel = true;
            return;
        }
        // The form still closes after a Yes; the cancel stops the background work at its next
        // token check.
        if (cancellation != null) cancellation.Cancel();
    }

    /// <summary>
    /// Checks run in order and the first matching type picks the message; any other exception shows
    /// its own Message.
    /// </summary>
    private static string FriendlyError(Exception ex)
    {
        if (ex is UnauthorizedAccessException) return "설치 폴더에 파일을 저장할 권한이 없습니다. 회사·학교 PC라면 관리자 정책을 확인해 주세요.";
        if (ex is HttpRequestException || ex is WebException) return "다운로드 서버에 연결하지 못했습니다. 인터넷 연결을 확인한 뒤 다시 시도해 주세요.";
        if (ex is InvalidDataException) return "받은 파일이 손상되었거나 배포 정보와 일치하지 않습니다. 다시 시도해 주세요.";
        if (ex is IOException) return "파일을 저장하거나 교체하지 못했습니다. 실행 중인 게임을 닫고 저장 공간을 확인해 주세요.";
        return ex.Message;
    }
}
