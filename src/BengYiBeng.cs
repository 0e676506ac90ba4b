/*
 * Hosts the game in a Windows Forms window. The window is sized from the primary screen's working
 * area, and a 16 ms timer calls game.Update, steps an optional scripted demo, then invalidates so
 * that OnPaint hands the Graphics to game.Draw. Mouse, wheel and key events become press, drag,
 * release and scroll calls on the game; key presses pass the point (-1, -1). If the BENG_SHOT
 * environment variable names a directory, the demo walks through overlays and jumps and saves PNG
 * screenshots drawn by the same Draw call. F11 switches to borderless fullscreen and back by
 * saving and restoring the border, state and bounds.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace BengYiBeng
{
    /// <summary>
    /// These are compile-time constants, so their values are inlined into any code that reads them,
    /// and that code must be recompiled after a change.
    /// </summary>
    static class Cfg
    {
        public const double ColHeight = 1.15;
        public const double CharHeight = 1.55;
        public const double MinJump = 0.35;
        public const double MaxJump = 2.6;
        public const double MaxChargeMs = 900;
        public const double PerfectRatio = 0.17;
        public const double Gravity = 1650.0;
        public const bool LandingHint = true;
        public const bool Music = true;
        public const int ThemeStep = 25;
        public const int Milestone = 10;
    }

    enum GameState { Splash, Ready, Idle, Charging, Jumping, Falling, Over }
    enum Overlay { None, Agreement, About, Declined, ExitBlocked, Sponsor }

    sealed class GameForm : Form
    {
        readonly Game game;
        readonly Timer timer;
        bool spaceDown;
        bool fullscreen;
        FormBorderStyle prevBorder;
        FormWindowState prevState;
        Rectangle prevBounds;

        public GameForm()
        {
            Text = "蹦一蹦  v1.1.0";
            BackColor = Data.C("#101430");
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(360, 520);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // The height is clamped to 560–920 and the width to 380–520 at 52% of the height. For
            // a working area 1040 high, 960 becomes 920 and the width is 478; for 600 high, 520
            // becomes 560 and 291 rises to 380.
            int h = Math.Min(920, Math.Max(560, wa.Height - 80));
            int w = Math.Min(520, Math.Max(380, (int)(h * 0.52)));
            ClientSize = new Size(w, h);
            // Double buffering with AllPaintingInWmPaint, together with the empty
            // OnPaintBackground, means each frame is painted once by OnPaint.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            UpdateStyles();
            KeyPreview = true;
            // The game is built after ClientSize is set so it gets the final size; later sizes
            // reach it through Layout on Resize.
            game = new Game(ClientSize.Width, ClientSize.Height);
            timer = new Timer();
            timer.Interval = 16;
            timer.Tick += OnTick;
            timer.Start();
            MouseDown += OnMouseDownEvt;
            MouseMove += OnMouseMoveEvt;
            MouseUp += OnMouseUpEvt;
            MouseWheel += OnWheelEvt;
            KeyDown += OnKeyDownEvt;
            KeyUp += OnKeyUpEvt;
            Resize += OnResizeEvt;
        }

        // 自动演示（便于产出截图）：开启环境变量 BENG_SHOT=目录 时运行
        string shotDir;
        int demoStep;
        int jumpCount;
        double demoT;
        double demoHold;
        bool demoDone;
        double demoLast;
        readonly Stopwatch demoClock = Stopwatch.StartNew();

        void OnTick(object sender, EventArgs e)
        {
            // Update runs before the demo and the repaint, so each frame draws the state after
            // this tick's step.
            game.Update();
            AutoDemo();
            Invalidate();
        }

        void AutoDemo()
        {
            if (demoDone) return;
            if (shotDir == null)
            {
                string d = Environment.GetEnvironmentVariable("BENG_SHOT");
                // Setting demoDone here means later ticks return at the first check without
                // reading the environment again.
                if (string.IsNullOrEmpty(d)) { demoDone = true; return; }
                try { System.IO.Directory.CreateDirectory(d); } catch (Exception) { }
                // The trimmed path always ends in exactly one separator, so Shot can append the
                // file name directly.
                shotDir = d.TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
            }
            double now = demoClock.Elapsed.TotalSeconds;
            // demoLast is zero only on the first measured tick, so the first delta is zero instead
            // of the time since the stopwatch started.
            if (demoLast == 0) demoLast = now;
            // demoT adds up real elapsed seconds since the current step began, so demo waits do
            // not depend on how often the timer actually fires.
            demoT += now - demoLast;
            demoLast = now;
            // The steps run in the order 0, 1, 10, 11, 2, then 3, 4, 5 repeated, and finally 9.
            // Each step resets demoT to time its own wait.
            switch (demoStep)
            {
                case 0:
                    if (demoT < 1.2) break;
                    Shot("00-开屏页"); demoT = 0; demoStep = 1;
                    break;
                case 1:
                    game.SetOverlay(Overlay.Sponsor);
                    demoT = 0; demoStep = 10;
                    break;
                case 10:
                    if (demoT < 0.5) break;
                    Shot("00a-赞助页"); game.SetOverlay(Overlay.None); demoT = 0; demoStep = 11;
                    break;
                case 11:
                    // This step waits until the agreement overlay appears, or at most 8 seconds,
                    // and then shoots either way.
                    if (game.OverlayState != Overlay.Agreement && demoT < 8) break;
                    Shot("00b-协议弹窗");
                    if (game.OverlayState == Overlay.Agreement) { game.SetAgChecked(true); game.AgreeAll(); }
                    if (game.State == GameState.Splash) game.LeaveSplash();
                    demoT = 0; demoStep = 2;
                    break;
                case 2:
                    if (demoT < 0.8) break;
                    Shot("01-开始界面");
                    game.OnPress(new PointF(-1, -1));
                    demoT = 0; demoStep = 3;
                    break;
                case 3:
                    if (demoT < 0.4) break;
                    // The hold time is in milliseconds, and step 4 divides it by 1000. A value of
                    // 450 releases after 0.45 s of demoT.
                    demoHold = game.PerfectHoldMs();
                    game.OnPress(new PointF(-1, -1));
                    demoT = 0; demoStep = 4;
                    break;
                case 4:
                    if (demoT < demoHold / 1000.0) break;
                    game.OnRelease();
                    demoT = 0; demoStep = 5;
                    break;
                case 5:
                    if (demoT < 0.6) break;
                    jumpCount++;
                    // jumpCount counts finished press, hold and release cycles; after the eighth,
                    // one in-game screenshot is taken.
                    if (jumpCount >= 8) { Shot("02-游戏中"); demoT = 0; demoStep = 9; }
                    else { demoT = 0; demoStep = 3; }
                    break;
                case 9:
                    if (demoT < 0.4) break;
                    demoDone = true;
                    break;
            }
        }

        void Shot(string name)
        {
            try
            {
                // Bitmap needs positive dimensions, so a zero-sized client area is raised to 1×1.
                int w = Math.Max(1, ClientSize.Width), h = Math.Max(1, ClientSize.Height);
                using (Bitmap bmp = new Bitmap(w, h))
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    game.Draw(g);
                    bmp.Save(shotDir + name + ".png", System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            catch (Exception) { }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            game.Draw(e.Graphics);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // all painting done in OnPaint to avoid flicker
        }

        void OnResizeEvt(object sender, EventArgs e)
        {
            game.Layout(ClientSize.Width, ClientSize.Height);
        }

        void OnMouseDownEvt(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            game.OnPress(new PointF(e.X, e.Y));
        }

        void OnMouseMoveEvt(object sender, MouseEventArgs e)
        {
            // Movement is forwarded whether or not a button is held.
            game.OnDrag(new PointF(e.X, e.Y));
        }

        void OnMouseUpEvt(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            game.OnRelease();
        }

        void OnWheelEvt(object sender, MouseEventArgs e)
        {
            // One wheel notch away from the user (Delta 120) scrolls by -84.
            game.ScrollAgreement(-e.Delta * 0.7);
        }

        void OnKeyDownEvt(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return || e.KeyCode == Keys.Up)
            {
                // Key auto-repeat sends repeated KeyDown events, and this flag lets only the first
                // one press. Space, Return and Up share the flag, so a second key held down does
                // not press again.
                if (!spaceDown)
                {
                    spaceDown = true;
                    game.OnPress(new PointF(-1, -1));
                }
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.R)
            {
                game.Reset(false);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.M)
            {
                game.ToggleMute();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.F11)
            {
                ToggleFullscreen();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Escape && game.OverlayState == Overlay.About)
            {
                game.SetOverlay(Overlay.None);
                e.Handled = true;
            }
        }

        void OnKeyUpEvt(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return || e.KeyCode == Keys.Up)
            {
                spaceDown = false;
                game.OnRelease();
                e.Handled = true;
            }
        }

        void ToggleFullscreen()
        {
            if (!fullscreen)
            {
                prevBorder = FormBorderStyle;
                prevState = WindowState;
                prevBounds = Bounds;
                FormBorderStyle = FormBorderStyle.None;
                // The state becomes Normal before Bounds is set, because a maximized window would
                // not take the screen bounds.
                WindowState = FormWindowState.Normal;
                Bounds = Screen.FromControl(this).Bounds;
                fullscreen = true;
            }
            else
            {
                FormBorderStyle = prevBorder;
                // Bounds are restored before WindowState, so a window that was maximized keeps its
                // saved normal bounds.
                Bounds = prevBounds;
                WindowState = prevState;
                fullscreen = false;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The timer is stopped first, so no tick updates or repaints the game while the form
            // closes.
            timer.Stop();
            base.OnFormClosing(e);
        }
    }
}
