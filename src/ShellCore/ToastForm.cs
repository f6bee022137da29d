/*
 * Shows a borderless, top-most, slightly transparent text notice that does not take focus and
 * closes itself after two seconds. The constructor sizes the form around a wrapping label. Show
 * then centres it near the bottom of the owner, or of the primary screen, and starts the one-shot
 * timer.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ShellCore
{
    // 后台操作的非阻塞提示
    internal sealed class ToastForm : Form
    {
        private const int DurationMs = 2000;
        private readonly Timer timer = new Timer();

        private ToastForm(string text)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            BackColor = Color.FromArgb(32, 33, 38);
            Opacity = 0.94;
            Label label = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(420, 0),
                Text = text,
                ForeColor = Color.FromArgb(240, 240, 245),
                Font = new Font("Microsoft YaHei UI", 9.5f),
                Padding = new Padding(18, 10, 18, 10),
            };
            Controls.Add(label);
            // Form width is the label's preferred width plus 40, capped at 480. A 200-pixel label
            // gives a 240-wide form, and the label is then limited to 204 so its text wraps
            // inside.
            int width = Math.Min(480, label.PreferredWidth + 40);
            label.MaximumSize = new Size(width - 36, 0);
            ClientSize = new Size(width, label.PreferredHeight + 20);
            label.Location = new Point(18, 10);
            timer.Interval = DurationMs;
            timer.Tick += (s, e) => { timer.Dispose(); Close(); };
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        internal static void Show(Form owner, string text)
        {
            ToastForm toast = new ToastForm(text);
            Rectangle area = owner != null && !owner.IsDisposed ? owner.Bounds : Screen.PrimaryScreen.WorkingArea;
            // An area at left 0 and 1920 wide with a 240-wide toast gives x = 840, and the toast's
            // bottom edge sits 90 pixels above the area's bottom.
            toast.Location = new Point(area.Left + (area.Width - toast.Width) / 2, area.Bottom - toast.Height - 90);
            toast.Show(owner);
            // The timer starts only after Show, so the 2 s lifetime counts from when the notice
            // appears. Its one tick disposes it, which stops it, and closes the form.
            toast.timer.Start();
        }
    }
}
