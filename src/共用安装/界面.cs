/*
 * Draws the installer's and uninstaller's borderless windows in a light or dark palette chosen
 * from the current user's Windows app theme setting. 界面 keeps both palettes and one static dark
 * flag, and every colour property reads through that flag. Each window re-reads the flag when it
 * gets WM_SETTINGCHANGE and pushes the new colours onto its controls again. 初始化窗口 runs 安装核心.执行安装
 * and 卸载窗口 runs 安装核心.执行卸载, each on a background thread, and the result comes back to the UI thread
 * through BeginInvoke. Both windows hold a mutex while working: either one passed in, or one taken
 * through 尝试独占 just before starting, and it is released through 结束独占 when the work ends or the
 * window closes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;

namespace 共用安装
{
    /// <summary>
    /// One palette of ten colour slots; the only instances shown are the two static ones in 界面,
    /// filled by object initializers.
    /// </summary>
    internal sealed class 配色
    {
        internal Color 背景;
        internal Color 面板;
        internal Color 描边;
        internal Color 轨道;
        internal Color 主文字;
        internal Color 次文字;
        internal Color 强调;
        internal Color 成功;
        internal Color 错误;
        internal Color 提醒;
    }

    internal static class 界面
    {
        private static readonly 配色 浅色 = new 配色
        {
            背景 = Color.FromArgb(255, 255, 255),
            面板 = Color.FromArgb(246, 248, 251),
            描边 = Color.FromArgb(226, 232, 240),
            轨道 = Color.FromArgb(226, 232, 240),
            主文字 = Color.FromArgb(15, 23, 42),
            次文字 = Color.FromArgb(100, 116, 139),
            强调 = Color.FromArgb(14, 165, 233),
            成功 = Color.FromArgb(5, 150, 105),
            错误 = Color.FromArgb(220, 38, 38),
            提醒 = Color.FromArgb(217, 119, 6)
        };

        private static readonly 配色 深色 = new 配色
        {
            背景 = Color.FromArgb(11, 18, 32),
            面板 = Color.FromArgb(20, 29, 46),
            描边 = Color.FromArgb(36, 50, 71),
            轨道 = Color.FromArgb(34, 48, 71),
            主文字 = Color.FromArgb(241, 245, 249),
            次文字 = Color.FromArgb(148, 163, 184),
            强调 = Color.FromArgb(14, 165, 233),
            成功 = Color.FromArgb(52, 211, 153),
            错误 = Color.FromArgb(248, 113, 113),
            提醒 = Color.FromArgb(251, 191, 36)
        };

        /// <summary>
        /// Read once when 界面 is first used. After that only 刷新主题 changes it, so the colour
        /// properties below change only after a refresh.
        /// </summary>
        private static bool 深 = 读取系统深色();

        /// <summary>
        /// Every colour property goes through this, so after 深 flips they return the other palette.
        /// Controls that copied a colour earlier keep the old one until it is assigned again.
        /// </summary>
        internal static 配色 当前配色 => 深 ? 深色 : 浅色;
        internal static Color 背景 => 当前配色.背景;
        internal static Color 面板 => 当前配色.面板;
        internal static Color 描边 => 当前配色.描边;
        internal static Color 轨道 => 当前配色.轨道;
        internal static Color 主文字 => 当前配色.主文字;
        internal static Color 次文字 => 当前配色.次文字;
        internal static Color 强调 => 当前配色.强调;
        internal static Color 成功 => 当前配色.成功;
        internal static Color 错误 => 当前配色.错误;
        internal static Color 提醒 => 当前配色.提醒;

        /// <summary>
        /// Reads AppsUseLightTheme under the current user's Personalize key, where 0 means apps use
        /// the dark theme. A missing key, a missing value, a non-numeric value or any exception all
        /// fall back to light (false).
        /// </summary>
        internal static bool 读取系统深色()
        {
            try
            {
                using (RegistryKey 键 = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize"))
                {
                    if (键 == null) return false;
                    object 值 = 键.GetValue("AppsUseLightTheme");
                    if (值 == null) return false;
                    return Convert.ToInt32(值) == 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns true only when the flag actually flips, so callers repaint only then. Example: 深
        /// is false and the registry now reads 0, so 深 becomes true and the call returns true; a
        /// second call returns false.
        /// </summary>
        internal static bool 刷新主题()
        {
            bool 新 = 读取系统深色();
            if (新 == 深) return false;
            深 = 新;
            return true;
        }

        /// <summary>
        /// If building the named family throws, the generic sans-serif family is used at the same
        /// size and style.
        /// </summary>
        internal static Font 字体(float 大小, FontStyle 样式)
        {
            try { return new Font("Microsoft YaHei UI", 大小, 样式, GraphicsUnit.Point); }
            catch { return new Font(FontFamily.GenericSansSerif, 大小, 样式, GraphicsUnit.Point); }
        }

        /// <summary>
        /// Builds a rounded rectangle from four quarter arcs, starting top-left and going
        /// clockwise. The caller owns the path and must dispose it. Example: radius 18 on an 88x88
        /// rectangle gives diameter 36; radius 14 on a 20-pixel-high rectangle is clamped to
        /// diameter 20, which makes fully round ends.
        /// </summary>
        internal static GraphicsPath 圆角(Rectangle 区域, int 半径)
        {
            GraphicsPath 路径 = new GraphicsPath();
            // The minimum of 2 means a radius of 0 or less still produces arcs of diameter 2.
            int 直径 = Math.Max(2, 半径 * 2);
            if (直径 > 区域.Width) 直径 = 区域.Width;
            if (直径 > 区域.Height) 直径 = 区域.Height;
            路径.AddArc(区域.X, 区域.Y, 直径, 直径, 180f, 90f);
            路径.AddArc(区域.Right - 直径, 区域.Y, 直径, 直径, 270f, 90f);
            路径.AddArc(区域.Right - 直径, 区域.Bottom - 直径, 直径, 直径, 0f, 90f);
            路径.AddArc(区域.X, 区域.Bottom - 直径, 直径, 直径, 90f, 90f);
            路径.CloseFigure();
            return 路径;
        }

        /// <summary>
        /// Makes a fixed-size label with a transparent background and regular weight. Callers that
        /// want bold text replace Font afterwards.
        /// </summary>
        internal static Label 文字(string 内容, float 大小, Color 颜色, int 左, int 上, int 宽, int 高, ContentAlignment 对齐)
        {
            return new Label
            {
                Text = 内容,
                Font = 字体(大小, FontStyle.Regular),
                ForeColor = 颜色,
                BackColor = Color.Transparent,
                AutoSize = false,
                Bounds = new Rectangle(左, 上, 宽, 高),
                TextAlign = 对齐
            };
        }

        /// <summary>
        /// Shared window setup: no border, no control box, centred on screen, DPI scaling. Each
        /// form draws its own close control and handles its own dragging.
        /// </summary>
        internal static void 铺底(Form 窗体)
        {
            窗体.BackColor = 背景;
            窗体.FormBorderStyle = FormBorderStyle.None;
            窗体.StartPosition = FormStartPosition.CenterScreen;
            窗体.ShowInTaskbar = true;
            窗体.MaximizeBox = false;
            窗体.MinimizeBox = false;
            窗体.ControlBox = false;
            窗体.AutoScaleMode = AutoScaleMode.Dpi;
            窗体.Font = 字体(9f, FontStyle.Regular);
        }

        /// <summary>
        /// Clips the window to a radius-14 rounded shape using the current Width and Height, so it
        /// must run after the size is set. The region does not follow later resizes.
        /// </summary>
        internal static void 圆角窗口(Form 窗体)
        {
            窗体.Region = new Region(圆角(new Rectangle(0, 0, 窗体.Width, 窗体.Height), 14));
        }
    }

    /// <summary>
    /// Rounded card that shows either the brand image clipped to the rounded shape or, when there
    /// is no image, the 字 text centred.
    /// </summary>
    internal sealed class 品牌块 : Panel
    {
        internal Image 图;
        internal string 字 = "";
        /// <summary>
        /// Taken from the theme when the block is created; a later theme change does not update it.
        /// </summary>
        internal Color 色 = 界面.强调;

        internal 品牌块()
        {
            // Double-buffered user painting with a transparent background, so the parent shows
            // outside the rounded corners.
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.UserPaint, true);
            BackColor = Color.Transparent;
        }

        protected override void OnPaint(PaintEventArgs 事件)
        {
            base.OnPaint(事件);
            Graphics g = 事件.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // One pixel less in each direction so the 1-pixel outline stays inside the client
            // area.
            Rectangle 区域 = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath 路径 = 界面.圆角(区域, 18))
            {
                using (SolidBrush 遮面 = new SolidBrush(界面.面板)) g.FillPath(遮面, 路径);
                using (Pen 描边 = new Pen(界面.描边, 1f)) g.DrawPath(描边, 路径);
                if (图 != null)
                {
                    // The clip is saved and restored so it covers only the image drawing.
                    GraphicsState 状态 = g.Save();
                    g.SetClip(路径);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    // The image is stretched to the whole block without keeping its aspect ratio,
                    // then cut to the rounded shape.
                    g.DrawImage(图, 区域);
                    g.Restore(状态);
                }
                else
                {
                    using (Font 大字 = 界面.字体(26f, FontStyle.Bold))
                    using (SolidBrush 画笔 = new SolidBrush(色))
                    {
                        SizeF 大小 = g.MeasureString(字, 大字);
                        // The text is measured first so it can be centred both ways.
                        g.DrawString(字, 大字, 画笔, (Width - 大小.Width) / 2f, (Height - 大小.Height) / 2f);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Install window: brand, name, status line and a progress bar driven by a worker thread, with
    /// a retry button shown on failure.
    /// </summary>
    internal sealed class 初始化窗口 : Form
    {
        private readonly 产品安装配置 配置;
        private readonly 品牌块 品牌;
        private readonly Label 名称;
        private readonly Label 英文;
        private readonly Label 状态;
        private readonly Panel 轨道;
        private readonly Panel 填充;
        private readonly Panel 顶条;
        private readonly Button 重试;
        private readonly Timer 动画;
        /// <summary>
        /// 待状态 and 待进度 are written by the worker through 报告 and read on the UI thread by the timer,
        /// which is why they are volatile.
        /// </summary>
        private volatile string 待状态 = "正在准备";
        private volatile int 待进度 = 6;
        /// <summary>
        /// The width the bar shows now. It is changed only on the UI thread and eases toward 待进度.
        /// </summary>
        private int 当前进度;
        private bool 运行中;
        private DateTime 开始时间;
        private Color 状态色 = 界面.次文字;
        /// <summary>
        /// Either passed in or taken in 开始; 完成 releases it and sets it to null, so a retry takes it
        /// again.
        /// </summary>
        private Mutex 互斥;

        /// <summary>
        /// A non-empty 预置错误 opens the window already in the error state with retry visible, and
        /// OnShown then does not start on its own.
        /// </summary>
        internal 初始化窗口(产品安装配置 配置, string 预置错误, Mutex 互斥)
        {
            this.配置 = 配置;
            this.互斥 = 互斥;
            // All control positions below are fixed pixel values for this 940x560 layout.
            Width = 940;
            Height = 560;
            界面.铺底(this);
            Text = 配置.显示名称 + " 初始化";

            品牌 = new 品牌块
            {
                字 = 配置.品牌字,
                图 = 安装核心.载入品牌图(),
                Bounds = new Rectangle(426, 118, 88, 88)
            };
            Controls.Add(品牌);

            名称 = 界面.文字(配置.显示名称, 40f, 界面.主文字, 0, 232, 940, 70, ContentAlignment.MiddleCenter);
            名称.Font = 界面.字体(40f, FontStyle.Bold);
            Controls.Add(名称);

            英文 = 界面.文字(间距(配置.英文标识), 10.5f, 界面.次文字, 0, 306, 940, 26, ContentAlignment.MiddleCenter);
            Controls.Add(英文);

            状态 = 界面.文字("正在准备", 14f, 界面.次文字, 0, 380, 940, 30, ContentAlignment.MiddleCenter);
            Controls.Add(状态);

            轨道 = new Panel { Bounds = new Rectangle(170, 444, 600, 4), BackColor = 界面.轨道 };
            填充 = new Panel { Bounds = new Rectangle(0, 0, 0, 4), BackColor = 界面.强调 };
            轨道.Controls.Add(填充);
            Controls.Add(轨道);

            重试 = new Button();
            重试.Text = "重试";
            重试.Font = 界面.字体(10.5f, FontStyle.Regular);
            重试.Bounds = new Rectangle(410, 456, 120, 38);
            重试.FlatStyle = FlatStyle.Flat;
            重试.FlatAppearance.BorderColor = 界面.强调;
            重试.BackColor = 界面.背景;
            重试.ForeColor = 界面.强调;
            重试.Visible = false;
            重试.Click += delegate { 开始(); };
            Controls.Add(重试);

            顶条 = new Panel { Bounds = new Rectangle(0, 0, 940, 2), BackColor = 界面.强调 };
            Controls.Add(顶条);

            // A 16 ms tick gives about 60 updates a second. The timer runs only between 开始 and 完成.
            动画 = new Timer();
            动画.Interval = 16;
            动画.Tick += 动画_Tick;

            if (!string.IsNullOrEmpty(预置错误))
            {
                状态.Text = 预置错误;
                状态色 = 界面.错误;
                状态.ForeColor = 状态色;
                轨道.Visible = false;
                重试.Visible = true;
            }
        }

        protected override void WndProc(ref Message 消息)
        {
            base.WndProc(ref 消息);
            // WM_SETTINGCHANGE is broadcast when system settings such as the theme change. Colours
            // are reapplied only if the dark flag actually flipped.
            if (消息.Msg == 0x001A && 界面.刷新主题()) 应用主题();
        }

        /// <summary>
        /// Assigns colours to each control again, because each one copied its colours when it was
        /// built.
        /// </summary>
        private void 应用主题()
        {
            BackColor = 界面.背景;
            品牌.Invalidate();
            名称.ForeColor = 界面.主文字;
            英文.ForeColor = 界面.次文字;
            // Uses the stored status colour rather than the default, so an error or success colour
            // survives a theme change. While the setup runs it is the secondary colour, taken
            // again from the new theme.
            if (运行中) 状态色 = 界面.次文字;
            状态.ForeColor = 状态色;
            轨道.BackColor = 界面.轨道;
            填充.BackColor = 界面.强调;
            顶条.BackColor = 界面.强调;
            重试.BackColor = 界面.背景;
            重试.ForeColor = 界面.强调;
            重试.FlatAppearance.BorderColor = 界面.强调;
            Invalidate(true);
        }

        protected override void OnShown(EventArgs 事件)
        {
            base.OnShown(事件);
            // Starts on its own unless a preset error put the window into the retry state.
            if (!重试.Visible) 开始();
        }

        private void 开始()
        {
            // Blocks a second start while a worker is running, for example a second click on
            // retry.
            if (运行中) return;
            // If another holder owns the lock, the failure path in 完成 runs with 忙 set, so the
            // reason text and retry button appear without starting a worker.
            if (互斥 == null)
            {
                Mutex 获得; string 占用说明;
                if (!安装核心.尝试独占(配置, out 获得, out 占用说明))
                {
                    完成(new 安装结果 { 成功 = false, 忙 = true, 错误 = 占用说明 });
                    return;
                }
                互斥 = 获得;
            }
            // The UI is reset before the worker starts, so a retry begins again from an empty bar
            // and the neutral status colour.
            运行中 = true;
            重试.Visible = false;
            轨道.Visible = true;
            状态色 = 界面.次文字;
            状态.ForeColor = 状态色;
            待状态 = "正在准备";
            待进度 = 6;
            当前进度 = 0;
            填充.Width = 0;
            开始时间 = DateTime.Now;
            动画.Start();
            // The worker runs the install, then passes the result to 完成 on the UI thread. If
            // BeginInvoke throws, for example because the window is already gone, the result is
            // dropped.
            Thread 线程 = new Thread(delegate ()
            {
                安装结果 结果 = 安装核心.执行安装(配置, 报告);
                try { BeginInvoke(new Action(delegate { 完成(结果); })); } catch { }
            });
            // A background thread does not keep the process alive after the window closes.
            线程.IsBackground = true;
            线程.Start();
        }

        /// <summary>
        /// Called on the worker thread. It only stores values; the timer picks them up, so no
        /// control is touched from the worker.
        /// </summary>
        private void 报告(string 文本, int 进度)
        {
            待状态 = 文本;
            待进度 = 进度;
        }

        private void 动画_Tick(object 发送者, EventArgs 事件)
        {
            if (当前进度 < 待进度)
            {
                // Each tick moves a fifth of the remaining gap, at least 1. Example: from 0 toward
                // 50 the steps are +10, +8, +6 and so on. If 待进度 goes down, the bar does not move
                // back.
                当前进度 += Math.Max(1, (待进度 - 当前进度) / 5);
                if (当前进度 > 待进度) 当前进度 = 待进度;
                // Scaled to the 600-pixel track: 50 percent gives 300 pixels.
                填充.Width = Math.Max(0, 轨道.ClientSize.Width * 当前进度 / 100);
            }
            if (状态.Text != 待状态) 状态.Text = 待状态;
        }

        private void 完成(安装结果 结果)
        {
            // Animation stops and the mutex is released first, whatever the outcome.
            运行中 = false;
            动画.Stop();
            安装核心.结束独占(互斥);
            互斥 = null;
            if (结果.成功)
            {
                当前进度 = 100;
                填充.Width = 轨道.ClientSize.Width;
                状态色 = 界面.成功;
                状态.ForeColor = 状态色;
                状态.Text = "安装完成";
                // Keeps the success state on screen until about 1.2 s after the start, and always
                // for at least 280 ms. Example: finishing in 500 ms waits 700 ms more; finishing
                // after 3 s waits 280 ms.
                int 已过 = (int)(DateTime.Now - 开始时间).TotalMilliseconds;
                int 余下 = Math.Max(280, 1200 - 已过);
                Timer 收尾 = new Timer();
                收尾.Interval = 余下;
                // This one-shot timer stops and disposes itself, then launches the installed
                // program and closes the window.
                收尾.Tick += delegate
                {
                    收尾.Stop(); 收尾.Dispose();
                    安装核心.启动已安装(配置);
                    Close();
                };
                收尾.Start();
            }
            else
            {
                状态色 = 界面.错误;
                状态.ForeColor = 状态色;
                // The raw error is passed through 用户原因 before it is shown. The track is hidden and
                // the retry button takes its place.
                状态.Text = 安装核心.用户原因(结果.错误);
                轨道.Visible = false;
                重试.Visible = true;
            }
        }

        /// <summary>
        /// Puts a space after each character and trims the last one: "ABC" becomes "A B C". Null or
        /// empty gives "".
        /// </summary>
        private static string 间距(string 文本)
        {
            if (string.IsNullOrEmpty(文本)) return "";
            StringBuilder 建 = new StringBuilder();
            foreach (char 字 in 文本) 建.Append(字).Append(' ');
            return 建.ToString().Trim();
        }
    }

    /// <summary>
    /// Uninstall window: asks for confirmation, then shows only the brand, the name and a thin
    /// progress line while the worker runs.
    /// </summary>
    internal sealed class 卸载窗口 : Form
    {
        private readonly 产品安装配置 配置;
        private readonly string 当前程序;
        private readonly bool 从临时;
        private readonly 品牌块 品牌;
        private readonly Label 名称;
        private readonly Label 询问;
        private readonly 主按钮 确认;
        private readonly 次按钮 取消;
        private readonly 关闭钮 关闭;
        private readonly Panel 轨道;
        private readonly Panel 填充;
        private volatile int 待进度 = 4;
        private bool 运行中;
        /// <summary>
        /// Set once the uninstall has finished. It blocks another start, and it makes closing skip
        /// 安排离开清理 because 完成 already ran 收尾清理.
        /// </summary>
        private bool 完成态;
        /// <summary>
        /// Remembers that the question label shows a warning, so 应用主题 keeps the warning colour.
        /// </summary>
        private bool 询问提醒;
        private Mutex 互斥;

        internal 卸载窗口(产品安装配置 配置, string 当前程序, bool 从临时, string 预置错误, Mutex 互斥)
        {
            this.配置 = 配置;
            this.当前程序 = 当前程序;
            this.从临时 = 从临时;
            this.互斥 = 互斥;
            Width = 720;
            Height = 460;
            界面.铺底(this);
            Text = 配置.显示名称 + " 卸载";
            界面.圆角窗口(this);

            品牌 = new 品牌块
            {
                字 = 配置.品牌字,
                图 = 安装核心.载入品牌图(),
                Bounds = new Rectangle(288, 76, 144, 144)
            };
            品牌.MouseDown += 拖动;
            Controls.Add(品牌);

            名称 = 界面.文字(配置.显示名称, 30f, 界面.主文字, 0, 238, 720, 50, ContentAlignment.MiddleCenter);
            名称.Font = 界面.字体(30f, FontStyle.Bold);
            名称.MouseDown += 拖动;
            Controls.Add(名称);

            询问 = 界面.文字("确定要卸载" + 配置.显示名称 + "吗", 14f, 界面.次文字, 0, 300, 720, 30, ContentAlignment.MiddleCenter);
            询问.MouseDown += 拖动;
            Controls.Add(询问);

            确认 = new 主按钮();
            确认.Text = "确认卸载";
            确认.Font = 界面.字体(11f, FontStyle.Regular);
            确认.Bounds = new Rectangle(190, 360, 150, 42);
            确认.Click += delegate { 开始(); };
            Controls.Add(确认);

            取消 = new 次按钮();
            取消.Text = "取消";
            取消.Font = 界面.字体(11f, FontStyle.Regular);
            取消.Bounds = new Rectangle(380, 360, 150, 42);
            取消.Click += delegate { Close(); };
            Controls.Add(取消);

            轨道 = new Panel { Bounds = new Rectangle(80, 448, 560, 2), BackColor = 界面.轨道, Visible = false };
            填充 = new Panel { Bounds = new Rectangle(0, 0, 0, 2), BackColor = 界面.强调 };
            轨道.Controls.Add(填充);
            Controls.Add(轨道);

            关闭 = new 关闭钮 { Bounds = new Rectangle(662, 18, 40, 40) };
            关闭.Click += delegate { Close(); };
            Controls.Add(关闭);

            // With a preset error only cancel remains, moved to the centre: (720 - 150) / 2 = 285.
            if (!string.IsNullOrEmpty(预置错误))
            {
                询问.Text = 预置错误;
                询问.ForeColor = 界面.提醒;
                询问提醒 = true;
                确认.Visible = false;
                取消.Bounds = new Rectangle(285, 360, 150, 42);
            }

            // The form, brand, name and question label all start a window drag.
            MouseDown += 拖动;
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams 参数 = base.CreateParams;
                // Adds the CS_DROPSHADOW class style so the borderless window still has a shadow.
                参数.ClassStyle = 参数.ClassStyle | 0x00020000;
                return 参数;
            }
        }

        protected override void WndProc(ref Message 消息)
        {
            base.WndProc(ref 消息);
            if (消息.Msg == 0x001A && 界面.刷新主题()) 应用主题();
        }

        protected override bool ProcessCmdKey(ref Message 消息, Keys 键值)
        {
            // Escape closes the window only when no uninstall is running.
            if (键值 == Keys.Escape && !运行中)
            {
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref 消息, 键值);
        }

        protected override void OnFormClosing(FormClosingEventArgs 事件)
        {
            // Any close attempt is refused while the uninstall runs; 完成 clears 运行中 before its own
            // close.
            if (运行中)
            {
                事件.Cancel = true;
                return;
            }
            base.OnFormClosing(事件);
        }

        protected override void OnFormClosed(FormClosedEventArgs 事件)
        {
            base.OnFormClosed(事件);
            // Closing without finishing (cancel, Escape or the close control) arranges the
            // leave-time cleanup. Either way the mutex is released.
            if (!完成态) 安装核心.安排离开清理(配置, 当前程序, 从临时);
            安装核心.结束独占(互斥);
            互斥 = null;
        }

        /// <summary>
        /// Releasing capture and sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows move the
        /// window as if its title bar were dragged. Dragging is turned off while the uninstall
        /// runs.
        /// </summary>
        private void 拖动(object 发送者, MouseEventArgs 事件)
        {
            if (事件.Button != MouseButtons.Left || 运行中) return;
            本机调用.ReleaseCapture();
            本机调用.SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
        }

        private void 应用主题()
        {
            BackColor = 界面.背景;
            品牌.Invalidate();
            名称.ForeColor = 界面.主文字;
            询问.ForeColor = 询问提醒 ? 界面.提醒 : 界面.次文字;
            轨道.BackColor = 界面.轨道;
            填充.BackColor = 界面.强调;
            // The buttons took their colours at construction, so the new theme's are set again.
            确认.BackColor = 界面.背景;
            确认.ForeColor = 界面.强调;
            确认.FlatAppearance.BorderColor = 界面.强调;
            确认.FlatAppearance.MouseOverBackColor = 界面.面板;
            确认.FlatAppearance.MouseDownBackColor = 界面.面板;
            取消.BackColor = 界面.背景;
            取消.ForeColor = 界面.次文字;
            取消.FlatAppearance.BorderColor = 界面.描边;
            取消.FlatAppearance.MouseOverBackColor = 界面.面板;
            取消.FlatAppearance.MouseDownBackColor = 界面.面板;
            关闭.Invalidate();
            Invalidate(true);
        }

        private void 开始()
        {
            // After completion the window only counts down to closing, so confirm cannot start
            // again.
            if (运行中 || 完成态) return;
            if (互斥 == null)
            {
                Mutex 获得; string 占用说明;
                // If the lock is held elsewhere, the reason is shown as a warning and the window
                // stays in its confirm state so the user can try again.
                if (!安装核心.尝试独占(配置, out 获得, out 占用说明))
                {
                    询问.Text = 占用说明;
                    询问.ForeColor = 界面.提醒;
                    询问提醒 = true;
                    return;
                }
                互斥 = 获得;
            }
            运行中 = true;
            // Brand and name move down slightly (76 to 86, 238 to 252) as the question and buttons
            // are hidden.
            品牌.Bounds = new Rectangle(288, 86, 144, 144);
            名称.Bounds = new Rectangle(0, 252, 720, 50);
            询问.Visible = false;
            确认.Visible = false;
            取消.Visible = false;
            关闭.Visible = false;
            轨道.Visible = true;
            填充.Width = 0;
            Thread 线程 = new Thread(delegate ()
            {
                安装结果 结果 = 安装核心.执行卸载(配置, 当前程序, false, 从临时, 报告);
                try { BeginInvoke(new Action(delegate { 完成(结果); })); } catch { }
            });
            线程.IsBackground = true;
            线程.Start();
        }

        /// <summary>
        /// Unlike the install window, every report queues its own bar update on the UI thread. The
        /// queued delegate reads 待进度 when it runs, so it uses the newest value, and it returns
        /// early if the window has been disposed.
        /// </summary>
        private void 报告(string 文本, int 进度)
        {
            待进度 = 进度;
            try
            {
                BeginInvoke(new Action(delegate
                {
                    if (IsDisposed) return;
                    填充.Width = Math.Max(0, 轨道.ClientSize.Width * 待进度 / 100);
                }));
            }
            catch { }
        }

        /// <summary>
        /// Fills the bar whatever the outcome, runs the final cleanup with the success flag,
        /// releases the mutex and closes after 260 ms. 运行中 is cleared first so the close is not
        /// cancelled.
        /// </summary>
        private void 完成(安装结果 结果)
        {
            运行中 = false;
            完成态 = true;
            填充.Width = 轨道.ClientSize.Width;
            安装核心.收尾清理(配置, 当前程序, 从临时, 结果.成功);
            安装核心.结束独占(互斥);
            互斥 = null;
            Timer 收尾 = new Timer();
            收尾.Interval = 260;
            收尾.Tick += delegate { 收尾.Stop(); 收尾.Dispose(); Close(); };
            收尾.Start();
        }
    }

    /// <summary>
    /// Flat button with an accent outline and accent text. Its colours are fixed at construction,
    /// so 卸载窗口.应用主题 sets them again.
    /// </summary>
    internal sealed class 主按钮 : Button
    {
        internal 主按钮()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 1;
            FlatAppearance.BorderColor = 界面.强调;
            FlatAppearance.MouseOverBackColor = 界面.面板;
            FlatAppearance.MouseDownBackColor = 界面.面板;
            BackColor = 界面.背景;
            ForeColor = 界面.强调;
            Cursor = Cursors.Hand;
            UseVisualStyleBackColor = false;
        }
    }

    /// <summary>
    /// Flat button with the outline colour for its border and secondary text colour.
    /// </summary>
    internal sealed class 次按钮 : Button
    {
        internal 次按钮()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 1;
            FlatAppearance.BorderColor = 界面.描边;
            FlatAppearance.MouseOverBackColor = 界面.面板;
            FlatAppearance.MouseDownBackColor = 界面.面板;
            BackColor = 界面.背景;
            ForeColor = 界面.次文字;
            Cursor = Cursors.Hand;
            UseVisualStyleBackColor = false;
        }
    }

    /// <summary>
    /// Close control drawn as an X, with a rounded panel-coloured background while the pointer is
    /// over it.
    /// </summary>
    internal sealed class 关闭钮 : Control
    {
        private bool 悬停;

        internal 关闭钮()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.UserPaint, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            // Kept out of the tab order; in 卸载窗口 Escape gives keyboard users a way to close
            // instead.
            TabStop = false;
        }

        protected override void OnMouseEnter(EventArgs 事件)
        {
            悬停 = true;
            Invalidate();
            base.OnMouseEnter(事件);
        }

        protected override void OnMouseLeave(EventArgs 事件)
        {
            悬停 = false;
            Invalidate();
            base.OnMouseLeave(事件);
        }

        protected override void OnPaint(PaintEventArgs 事件)
        {
            base.OnPaint(事件);
            Graphics g = 事件.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle 区域 = new Rectangle(0, 0, Width - 1, Height - 1);
            if (悬停)
            {
                using (GraphicsPath 路径 = 界面.圆角(区域, 10))
                using (SolidBrush 遮面 = new SolidBrush(界面.面板))
                    g.FillPath(遮面, 路径);
            }
            using (Pen 笔 = new Pen(悬停 ? 界面.主文字 : 界面.次文字, 1.6f))
            {
                // A 13-pixel margin on the 40x40 control draws the lines from (13,13) to (26,26)
                // and from (26,13) to (13,26).
                int 边距 = 13;
                g.DrawLine(笔, 边距, 边距, Width - 边距 - 1, Height - 边距 - 1);
                g.DrawLine(笔, Width - 边距 - 1, 边距, 边距, Height - 边距 - 1);
            }
        }
    }
}
