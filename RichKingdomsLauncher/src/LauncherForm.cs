/*
 * Builds a fixed-size dark window that a background update flow drives through setters and modal
 * prompts. Status, marquee and progress updates are posted with BeginInvoke and return at once,
 * while the three dialog methods use Invoke and block the calling thread until the user answers.
 * The progress bar starts as a marquee, switches to a continuous permille bar on the first
 * SetProgress call, and goes back to a marquee on SetMarquee. The Cancel button and closing the
 * window both cancel one shared token, which the flow reads through CancellationToken.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using DrawingFontStyle = System.Drawing.FontStyle;
using WinFormsFlatStyle = System.Windows.Forms.FlatStyle;
using Kingdom.Shared.Versioning;
using ButtonBase = System.Windows.Forms.ButtonBase;
using Control = System.Windows.Forms.Control;

namespace RichKingdoms.Launcher;

/// <summary>
/// Dark-themed, modern-ish launcher window with a centered icon, a status line,
/// a progress bar, and a cancel button. The public setter methods are
/// thread-safe: they marshal their updates onto the UI thread themselves.
/// </summary>
public sealed class LauncherForm : Form
{
    private readonly Label _titleLabel;
    private readonly Label _statusLabel;
    private readonly ProgressBar _progressBar;
    private readonly Label _bytesLabel;
    private readonly Button _cancelBtn;
    /// <summary>
    /// Single cancellation source shared by the Cancel button, the FormClosing handler and the flow
    /// that receives its token.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    public LauncherForm(bool immediateUpdateMode)
    {
        Text = "Rich Kingdoms Launcher";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(460, 195);
        BackColor = Color.FromArgb(18, 22, 34);
        ForeColor = Color.FromArgb(236, 240, 248);

        try
        {
            // Reads the icon associated with the running executable; any failure leaves the form's
            // current icon in place.
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch
        {
            // No embedded icon; form keeps the default.
        }

        var iconBox = new PictureBox
        {
            Location = new Point(20, 18),
            Size = new Size(44, 44),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
        };
        if (Icon is not null)
        {
            // Reuses whichever icon the form ended up with, so the picture box matches the
            // title-bar icon.
            iconBox.Image = Icon.ToBitmap();
        }

        _titleLabel = new Label
        {
            Text = "Rich Kingdoms",
            Font = new Font("Segoe UI", 14F, DrawingFontStyle.Bold),
            ForeColor = Color.FromArgb(245, 206, 102),
            Location = new Point(74, 18),
            Size = new Size(360, 28),
            AutoEllipsis = true,
        };

        _statusLabel = new Label
        {
            Text = immediateUpdateMode ? "Updating Rich Kingdoms..." : "Checking for updates...",
            Font = new Font("Segoe UI", 9.5F, DrawingFontStyle.Regular),
            ForeColor = Color.FromArgb(215, 222, 238),
            Location = new Point(74, 46),
            Size = new Size(366, 36),
            AutoEllipsis = true,
        };

        _progressBar = new ProgressBar
        {
            Location = new Point(20, 96),
            Size = new Size(420, 22),
            Minimum = 0,
            Maximum = 1000,
            Value = 0,
            Style = ProgressBarStyle.Marquee,
        };

        _bytesLabel = new Label
        {
            Text = "",
            Font = new Font("Segoe UI", 9F, DrawingFontStyle.Regular),
            ForeColor = Color.FromArgb(165, 178, 205),
            Location = new Point(20, 124),
            Size = new Size(300, 22),
            AutoEllipsis = true,
        };

        _cancelBtn = new Button
        {
            Text = "Cancel",
            Location = new Point(350, 148),
            Size = new Size(90, 30),
            FlatStyle = WinFormsFlatStyle.Flat,
            BackColor = Color.FromArgb(40, 48, 70),
            ForeColor = Color.FromArgb(236, 240, 248),
        };
        _cancelBtn.FlatAppearance.BorderColor = Color.FromArgb(90, 104, 138);
        _cancelBtn.Click += (_, _) =>
        {
            // Disabling first blocks repeat clicks; the window stays open until the flow sees the
            // cancelled token, finishes, and Program's Shown handler closes the form.
            _cancelBtn.Enabled = false;
            SetStatus("Cancelling...");
            _cts.Cancel();
        };

        Controls.Add(iconBox);
        Controls.Add(_titleLabel);
        Controls.Add(_statusLabel);
        Controls.Add(_progressBar);
        Controls.Add(_bytesLabel);
        Controls.Add(_cancelBtn);

        // If the user closes the window manually, cancel the workflow gracefully.
        FormClosing += (_, _) =>
        {
            // Skips a second Cancel when the button already requested one; this handler also runs
            // when Program closes the form after the flow has finished.
            if (!_cts.IsCancellationRequested)
            {
                _cts.Cancel();
            }
        };
    }

    public CancellationToken CancellationToken => _cts.Token;

    public void SetStatus(string status)
    {
        // Calls arriving after the window is gone are dropped rather than posted to a destroyed
        // handle.
        if (IsDisposed)
        {
            return;
        }
        if (InvokeRequired)
        {
            // The posted delegate re-enters SetStatus on the UI thread, where InvokeRequired is
            // false and the label is set directly.
            BeginInvoke(new Action(() => SetStatus(status)));
            return;
        }
        _statusLabel.Text = status;
    }

    public void SetMarquee()
    {
        if (IsDisposed)
        {
            return;
        }
        if (InvokeRequired)
        {
            BeginInvoke(new Action(SetMarquee));
            return;
        }
        _progressBar.Style = ProgressBarStyle.Marquee;
        // Clears the byte counter, since a marquee carries no amount.
        _bytesLabel.Text = "";
    }

    public void SetProgress(long bytesDone, long totalBytes)
    {
        if (IsDisposed)
        {
            return;
        }
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => SetProgress(bytesDone, totalBytes)));
            return;
        }

        _progressBar.Style = ProgressBarStyle.Continuous;
        // Example: 2,500,000 of 10,000,000 bytes gives 250, a quarter-filled bar; a zero or
        // negative total gives 0, and bytesDone above the total is clamped to 1000.
        int permille = totalBytes > 0
            ? (int)Math.Clamp(bytesDone * 1000L / totalBytes, 0L, 1000L)
            : 0;
        _progressBar.Value = permille;
        _bytesLabel.Text = $"{ClientReleaseRules.FormatBytes(bytesDone)} / {ClientReleaseRules.FormatBytes(totalBytes)}";
    }

    public bool PromptYesNo(string title, string message)
    {
        if (IsDisposed)
        {
            return false;
        }
        if (InvokeRequired)
        {
            // Invoke blocks the worker until the dialog closes and hands the answer back; a
            // disposed form answers false, the same as No.
            return (bool)Invoke(new Func<bool>(() => PromptYesNo(title, message)));
        }
        return MessageBox.Show(
            this,
            message,
            title,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question) == DialogResult.Yes;
    }

    public bool PromptRetryCancel(string title, string message)
    {
        if (IsDisposed)
        {
            return false;
        }
        if (InvokeRequired)
        {
            // False means Cancel, or that the form is already disposed.
            return (bool)Invoke(new Func<bool>(() => PromptRetryCancel(title, message)));
        }
        return MessageBox.Show(
            this,
            message,
            title,
            MessageBoxButtons.RetryCancel,
            MessageBoxIcon.Warning) == DialogResult.Retry;
    }

    public void ShowWarning(string title, string message)
    {
        if (IsDisposed)
        {
            return;
        }
        if (InvokeRequired)
        {
            // Invoke rather than BeginInvoke, so the worker waits until the warning is dismissed
            // before continuing.
            Invoke(new Action(() => ShowWarning(title, message)));
            return;
        }
        MessageBox.Show(this, message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}
