/*
 * Runs a one-button isometric hopping game in a single class that holds the game state, the
 * per-frame update, the GDI+ drawing and the pointer input. The host calls Layout on resize,
 * Update once per frame, Draw with a Graphics, and OnPress, OnDrag, OnRelease and ScrollAgreement
 * for input. Press starts a charge, Update builds it up, Release turns it into a jump, and Update
 * moves the jump until Land scores it, keeps the player on the same box, or starts a fall that
 * ends in FinishFall. The button hit rectangles are rebuilt inside the Draw methods and read by
 * OnPress, so a press is tested against the layout drawn last. The nested Settings class keeps the
 * best score, the agreement flag and the mute flag as key=value lines in a per-user text file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Text;

namespace BengYiBeng
{

    // ======================================================================
    // 游戏本体：状态、逻辑、渲染。全部以虚拟分辨率（逻辑像素）计算，渲染带 2D 抗锯齿与材质。
    // ======================================================================

    internal class Game
    {
        // ---------- 公开状态 ----------
        public double W = 1;
        /// <summary>
        /// W and H are the view size in logical pixels. Layout raises them to at least 200 by 320,
        /// and they stay at 1 only until the constructor calls Layout.
        /// </summary>
        public double H = 1;

        /// <summary>
        /// Update recomputes K every frame as KBase × zoom × (1 + punch), so a value written here
        /// by anything else lasts only until the next Update.
        /// </summary>
        public double K = 80;          // 镜头投影缩放
        /// <summary>
        /// KBase depends only on the view size and is set by Layout alone. Zoom and punch are
        /// applied on top of it.
        /// </summary>
        public double KBase = 80;
        /// <summary>
        /// Both Layout and Update keep Kz at half of K. It turns a world height (wz, column height,
        /// air height) into screen pixels.
        /// </summary>
        public double Kz = 40;         // 垂直缩放

        /// <summary>
        /// Ui is min(W, H) / 420 clamped to 0.82..1.45, then scaled by 0.9 on short views. For
        /// example, 800×600 gives 600/420 ≈ 1.43, and 800×480 gives 1.14 × 0.9 ≈ 1.03.
        /// </summary>
        public double Ui = 1;          // UI 缩放系数
        /// <summary>
        /// Ax and Ay are the screen point where the camera focus is drawn. Proj subtracts the
        /// camera before scaling, so the world point (camX, camY, 0) always maps here.
        /// </summary>
        public double Ax;              // 原点投影坐标
        public double Ay;

        private GameState state = GameState.Ready;
        /// <summary>
        /// While this is Agreement, About, Sponsor, Declined or ExitBlocked, OnPress handles every
        /// press itself and never reaches Press. Any value other than None also stops the splash
        /// timer.
        /// </summary>
        public Overlay OverlayState = Overlay.None;

        public bool Muted { get { return audio.Muted; } }
        public GameState State { get { return state; } }
        public int Score { get { return score; } }
        public int Best { get { return best; } }
        public int Combo { get { return combo; } }
        public bool NewRecord { get { return newRecord; } }
        public int MaxCombo { get { return maxCombo; } }
        public double Power { get { return power; } }
        public Banner BannerState { get { return banner; } }
        public double SplashT { get { return splashT; } }

        // ---------- 方块、角色 ----------
        private readonly List<Box> boxes = new List<Box>();
        /// <summary>
        /// boxes is a sliding window over an endless track. boxBase is the absolute index of
        /// boxes[0], and TrimBoxes raises it as old boxes are dropped.
        /// </summary>
        private int boxBase = 0;
        /// <summary>
        /// cur is an absolute index, not a list index. With boxBase = 5 and cur = 7 the player
        /// stands on boxes[2], and the next target is boxes[3].
        /// </summary>
        private int cur = 0;           // 角色站在 boxes[cur - boxBase]

        /// <summary>
        /// charX and charY are in world units and move along only one axis during a jump. Each of
        /// them only grows, because DoJump always adds a non-negative distance.
        /// </summary>
        private double charX;          // 角色世界坐标（位于当前方块表面）
        private double charY;
        /// <summary>
        /// charAir is the height above the box top in world units. During a jump it follows
        /// 4·Amp·t·(1−t), and it is 0 whenever the player is on a box.
        /// </summary>
        private double charAir;
        /// <summary>
        /// charSpin is in radians. A jump turns it a full 2π in the jump's direction sign, and
        /// DoJump sets it back to 0 before each jump.
        /// </summary>
        private double charSpin;
        /// <summary>
        /// fall holds screen-pixel physics, not world coordinates. Land creates it when the jump
        /// misses, and Update and Draw use it only while the state is Falling.
        /// </summary>
        private FallState fall;
        /// <summary>
        /// jump is filled by DoJump and kept after landing. Draw reads its Power and T only while
        /// the state is Jumping.
        /// </summary>
        private JumpState jump;

        // ---------- 镜头 ----------
        private double camX;
        private double camY;
        /// <summary>
        /// camTX and camTY are the camera target. CenterCamera and DoJump set it to the midpoint
        /// between the current box and the next one.
        /// </summary>
        private double camTX;
        private double camTY;
        /// <summary>
        /// camOX and camOY are a reference point for the background parallax. DrawBackground shifts
        /// its blobs by the camera's offset from this point. Reset sets them to 0.
        /// </summary>
        private double camOX;
        private double camOY;
        /// <summary>
        /// sceneShift is a vertical pixel offset for the world layer. It eases toward H × 0.14 on
        /// the Ready screen and toward 0 otherwise, which lowers the scene under the title text.
        /// </summary>
        private double sceneShift = 0;
        /// <summary>
        /// zoom eases toward 0.78 on the Ready screen and toward 1 during play, scaling K and Kz
        /// through Update.
        /// </summary>
        private double zoom = 1;

        // ---------- 分数 ----------
        private int score;
        /// <summary>
        /// best is loaded from Settings in the constructor and written back to disk only by
        /// FinishFall.
        /// </summary>
        private int best;
        /// <summary>
        /// combo counts perfect landings in a row. Any non-perfect landing, short hop or fall sets
        /// it back to 0. maxCombo keeps the highest value in the current game.
        /// </summary>
        private int combo;
        private int maxCombo;
        /// <summary>
        /// newRecord becomes true as soon as score passes best during play, so the HUD and
        /// game-over card can show it before best itself is updated.
        /// </summary>
        private bool newRecord;

        // ---------- 特效 ----------
        private readonly List<Particle> parts = new List<Particle>();
        private readonly List<FloatText> texts = new List<FloatText>();
        private readonly List<Ring> rings = new List<Ring>();
        private readonly List<TrailP> trail = new List<TrailP>();
        /// <summary>
        /// power mirrors chargeMs / Cfg.MaxChargeMs while charging and is set to 0 on a jump.
        /// DrawPowerBar stays visible while it is above 0.001.
        /// </summary>
        private double power;          // 0~1
        private double chargeMs;
        /// <summary>
        /// trailT is the time since the last trail point. Update adds a ghost every 30 ms of a
        /// jump.
        /// </summary>
        private double trailT;
        /// <summary>
        /// shake, flash, scorePop and punch are effect strengths that Update lowers linearly toward
        /// 0 at their own rates per second: 1.8, 3.1, 2.4 and 0.42.
        /// </summary>
        private double shake;
        private double flash;
        private double scorePop;
        /// <summary>
        /// Only one banner exists at a time. ShowBanner replaces it, and Update sets it to null
        /// when its life runs out.
        /// </summary>
        private Banner banner;
        /// <summary>
        /// lastThemeIndex is the theme step last seen by Update. A change triggers the transpose
        /// and the scene banner.
        /// </summary>
        private int lastThemeIndex;
        /// <summary>
        /// themeScore is an eased copy of score. The theme cross-fade follows it, so colours drift
        /// toward a new scene over several frames instead of snapping.
        /// </summary>
        private double themeScore;
        /// <summary>
        /// overT is the number of seconds spent in the Over state. Press ignores restart presses
        /// until it passes 0.45.
        /// </summary>
        private double overT;
        /// <summary>
        /// anim is the total animation time in seconds. It drives idle bobbing, pulsing buttons,
        /// shake phase and the music box glow.
        /// </summary>
        private double anim;
        /// <summary>
        /// punch is a short zoom kick added to K. A perfect landing sets it to 0.05 and a special
        /// box to at least 0.06.
        /// </summary>
        private double punch;

        // ---------- 音频 / 计时 ----------
        private readonly Audio audio = new Audio();
        /// <summary>
        /// clock gives Update real elapsed time, so the simulation speed does not depend on how
        /// often Update is called.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();

        // ---------- 文本缓存 ----------
        private readonly Dictionary<int, SolidBrush> brushCache = new Dictionary<int, SolidBrush>();
        /// <summary>
        /// Fonts are cached under keys such as "12b" or "9n": the rounded pixel size plus a bold or
        /// normal flag.
        /// </summary>
        private readonly Dictionary<string, Font> fontCache = new Dictionary<string, Font>();
        private readonly StringFormat sfCenter = new StringFormat();
        private readonly StringFormat sfLeft = new StringFormat();
        private readonly StringFormat sfWrap = new StringFormat();

        // ---------- 交互热区（用于触控命中检测）----------
        private RectangleF[] rLinks = new RectangleF[3];
        private readonly string[] linkKeys = new string[3];
        /// <summary>
        /// DrawReady sets HasLinks to true. Nothing in this class sets it back to false.
        /// </summary>
        public bool HasLinks;
        /// <summary>
        /// Each of these rectangles is written by the Draw method of its screen and read by
        /// OnPress. A rectangle set to RectangleF.Empty turns its button off, because Hit then
        /// matches only the point (0, 0).
        /// </summary>
        private RectangleF rSkip;
        private RectangleF rAgText;
        private RectangleF rAgCheck;
        private RectangleF rAgAgree;
        private RectangleF rAgDecline;
        private RectangleF rAgClose;
        private RectangleF rAboutCard;
        private RectangleF rAboutUA;
        private RectangleF rAboutClose;
        private RectangleF rDecBack;
        private RectangleF rDecExit;
        private RectangleF rSponsorButton;
        private RectangleF rNoSponsorButton;
        private RectangleF rSpClose;

        // ---------- 开屏 ----------
        private string forcedKind;
        /// <summary>
        /// splashT is the time spent on the splash screen while no overlay is open. Update leaves
        /// the splash at AppInfo.SponsorDuration, and OnPress accepts a tap-anywhere skip once it
        /// is past 1 second.
        /// </summary>
        private double splashT;
        private bool splashDone;
        /// <summary>
        /// agreed is true only when the stored "agreed" value equals exactly "1.1.0". Any other
        /// stored value makes LeaveSplash open the agreement again.
        /// </summary>
        private bool agreed;

        // ---------- 协议 ----------
        private bool agChecked;         // 是否已勾选「我已阅读并同意…」
        private double agScroll = 0;    // 协议内容滚动 0..agMaxScroll
        private double agMaxScroll = 0;
        /// <summary>
        /// agDisclaimerOffset is the layout height of everything before the disclaimer heading's
        /// spacer. DrawAgreement measures it every time it draws.
        /// </summary>
        private double agDisclaimerOffset = 0;
        /// <summary>
        /// agJumpToDisclaimer is a request flag. Only DrawAgreement can turn it into a scroll
        /// offset, because the offset exists only after the text is measured.
        /// </summary>
        private bool agJumpToDisclaimer;
        public bool AgChecked { get { return agChecked; } }
        public double AgScroll { get { return agScroll; } }
        public double AgMaxScroll { get { return agMaxScroll; } }
        /// <summary>
        /// dragFrom.Y stores the press Y plus the scroll at that moment, so OnDrag can get the new
        /// scroll as start minus the current Y without knowing the old scroll.
        /// </summary>
        private PointF? dragFrom;       // 拖拽起点 PointF，null=未拖拽

        /// <summary>
        /// The constructor reads the three settings, lays out the view, starts the audio, builds
        /// the first two boxes, and opens on the splash screen.
        /// </summary>
        public Game(double width, double height)
        {
            best = 0;
            string bestTxt;
            // When the key is missing, best stays 0. When the text cannot be parsed, int.TryParse
            // also writes 0.
            if (Settings.TryGet("best", out bestTxt)) int.TryParse(bestTxt, out best);
            string agTxt;
            if (Settings.TryGet("agreed", out agTxt)) agreed = agTxt == "1.1.0";
            string muteTxt;
            if (Settings.TryGet("muted", out muteTxt)) audio.Muted = muteTxt == "1";
            Layout(width, height);
            audio.Start();
            // Reset(true) would already pick Splash, because splashDone is still false. The two
            // lines after it set the same state and timer again.
            Reset(true);
            state = GameState.Splash;
            splashT = 0;
        }

        public void Layout(double width, double height)
        {
            // The minimums keep the layout formulas positive on very small windows.
            W = Math.Max(200, width);
            H = Math.Max(320, height);
            // KBase is the smaller of 20.5% of the width and 26% of the height, clamped to 26..140
            // px. For 800×600 this gives min(164, 156) = 156, and for 2000×1400 it reaches the cap
            // of 140.
            KBase = Data.Clamp(Math.Min(W * 0.205, H * 0.26), 26, 140);
            K = KBase * zoom;
            Kz = K * 0.5;
            Ax = W * 0.5;
            bool landscape = W > H;
            // In landscape the focus point sits lower, at 66% of the height instead of 60%, which
            // leaves more room above for the HUD.
            Ay = H * (landscape ? 0.66 : 0.60);
            Ui = Data.Clamp(Math.Min(W, H) / 420.0, 0.82, 1.45) * (H < 520 ? 0.9 : 1);
        }

        /// <summary>
        /// This is the isometric projection. World +x goes right and down on screen, +y goes left
        /// and down, and z goes straight up by Kz. With the camera at the origin and K = 80,
        /// (1,0,0) maps to (Ax + 80, Ay + 40) and (0,1,0) to (Ax − 80, Ay + 40).
        /// </summary>
        public PointF Proj(double wx, double wy, double wz)
        {
            double sx = wx - camX;
            double sy = wy - camY;
            return new PointF((float)((sx - sy) * K + Ax), (float)((sx + sy) * K * 0.5 + Ay - wz * Kz));
        }

        // ---------- 生成方块 ----------
        private Box PushBox(double x, double y, double size, string axis, string kind)
        {
            // A BoxKind value of −1 or less for hue, saturation or lightness means "use the
            // theme". The hue is then picked at random from the current theme's hue list, so plain
            // boxes match the scene they appear in.
            ThemeInfo theme = CurrentTheme();
            BoxKind bk = Data.Kinds[kind];
            Box b = new Box
            {
                X = x,
                Y = y,
                Size = size,
                Axis = axis,
                Kind = kind,
                Hue = bk.Hue >= 0 ? bk.Hue : theme.Hues[Data.Rnd.Next(theme.Hues.Length)],
                Sat = bk.Sat >= 0 ? bk.Sat : theme.Sat,
                Light = bk.Light >= 0 ? bk.Light : theme.Light
            };
            // New boxes always go to the end, so the absolute index of the box just added is
            // boxBase + boxes.Count − 1.
            boxes.Add(b);
            return b;
        }

        /// <summary>
        /// BoxAt turns an absolute index into a list index by subtracting boxBase. CurBox and
        /// NextBox use it with cur and cur + 1.
        /// </summary>
        private Box BoxAt(int abs) { return boxes[abs - boxBase]; }
        private Box CurBox() { return BoxAt(cur); }
        private Box NextBox() { return BoxAt(cur + 1); }

        private Box SpawnNext(Box from)
        {
            // Difficulty rises linearly with score and is full at 45 points. It makes boxes
            // slightly smaller and widens the random gap.
            double diff = Data.Clamp(score / 45.0, 0, 1);
            string kind = forcedKind != null ? forcedKind : Data.PickKind();
            forcedKind = null;
            // The base size is random in 0.78..1.14 world units, reduced by up to 0.06 at full
            // difficulty, and clamped to 0.72..1.16.
            double size = Data.Clamp(Data.Rand(0.78, 1.14) - diff * 0.06, 0.72, 1.16);
            // Kinds with a bonus get 0.06 extra size and a higher cap of 1.2, which makes them
            // easier to hit.
            if (Data.Kinds[kind].Bonus > 0) size = Data.Clamp(size + 0.06, 0.72, 1.2);
            // The first three points use a small gap of 0.06..0.22. After that the gap is
            // 0.10..0.36 at difficulty 0 and grows to 0.16..1.26 at difficulty 1.
            double gap = score < 3 ? Data.Rand(0.06, 0.22) : Data.Rand(0.10 + diff * 0.06, 0.36 + diff * 0.9);
            // The centre distance is the two half sizes plus the gap. For example, a size-1 box, a
            // size-0.9 box and a gap of 0.3 give 0.5 + 0.45 + 0.3 = 1.25.
            double dist = (from.Size + size) * 0.5 + gap;
            // The clamp keeps at least a 0.06 gap between the box edges and caps the centre
            // distance at 2.54.
            dist = Data.Clamp(dist, (from.Size + size) * 0.5 + 0.06, 2.54);
            string axis = Data.Rnd.NextDouble() < 0.5 ? "x" : "y";
            // The new box is placed only in the +x or +y direction from the previous one, so the
            // track always moves away from the start.
            return PushBox(from.X + (axis == "x" ? dist : 0), from.Y + (axis == "y" ? dist : 0), size, axis, kind);
        }

        // ---------- 跳跃距离 ----------
        public double GapDistance()
        {
            // GapDistance is measured along the next box's axis only, from the player's current
            // position to the next box's centre.
            Box n = NextBox();
            if (n == null) return 1;
            return Math.Abs(n.Axis == "x" ? n.X - charX : n.Y - charY);
        }

        private static double DistanceForPower(double p)
        {
            // DistanceForPower maps power linearly from Cfg.MinJump at 0 to Cfg.MaxJump at 1.
            // Release, Land and the charge preview in Draw all go through it.
            return Cfg.MinJump + p * (Cfg.MaxJump - Cfg.MinJump);   // 0.35 ~ 2.60（格）
        }

        public double PerfectHoldMs()
        {
            // PerfectHoldMs inverts DistanceForPower for the current gap. Because Release uses
            // chargeMs / MaxChargeMs as power, holding for exactly this long lands on the box
            // centre. Gaps outside the reachable range clamp to 0 or to MaxChargeMs.
            return Data.Clamp((GapDistance() - Cfg.MinJump) / (Cfg.MaxJump - Cfg.MinJump), 0, 1) * Cfg.MaxChargeMs;
        }

        // ---------- 场景主题 ----------
        internal ThemeInfo CurrentTheme()
        {
            // track counts theme steps as a fraction. A negative themeScore is treated as 0.
            double track = Math.Max(0.0, themeScore) / Cfg.ThemeStep;
            int i0 = (int)Math.Floor(track);
            // Blending happens only in the last 30% of each step. For track = 2.85 this gives i0 =
            // 2 and f = (0.85 − 0.7) / 0.3 = 0.5, so the colours are halfway from theme 2 to theme
            // 3.
            double f = Data.Clamp((track - i0 - 0.7) / 0.3, 0, 1);
            int n = Data.Themes.Length;
            // The double modulo wraps i0 into the theme array, including for negative values, so
            // themes repeat in a cycle.
            Theme A = Data.Themes[((i0 % n) + n) % n];
            Theme B = Data.Themes[(((i0 + 1) % n) + n) % n];
            // Index keeps the unwrapped step count, so it can be larger than the number of themes.
            // Consumers wrap it themselves.
            var outT = new ThemeInfo
            {
                Index = i0,
                Name = f > 0.5 ? B.Name : A.Name
            };
            for (int t = 0; t < 4; t++) outT.Bg[t] = Data.Mix(A.Bg[t], B.Bg[t], f);
            outT.Glow = Data.Mix(A.Glow, B.Glow, f);
            // The name and hue list switch over when f passes 0.5. Background, glow, saturation
            // and lightness blend smoothly.
            outT.Hues = f > 0.5 ? B.Hues : A.Hues;
            outT.Sat = Data.Lerp(A.Sat, B.Sat, f);
            outT.Light = Data.Lerp(A.Light, B.Light, f);
            return outT;
        }

        // ---------- 一局重置 ----------
        public void Reset(bool keepReady)
        {
            // Every game starts from a fresh window: a size-1 normal box at the world origin along
            // x, followed by one randomly spawned target.
            boxes.Clear();
            boxBase = 0;
            cur = 0;
            PushBox(0, 0, 1, "x", "normal");
            SpawnNext(boxes[0]);
            charX = 0;
            charY = 0;
            charAir = 0;
            charSpin = 0;
            fall = null;
            jump = null;
            // The camera target and the parallax reference are zeroed before CenterCamera(true)
            // snaps the camera onto the first pair of boxes.
            camX = camTX = camOX = 0;
            camY = camTY = camOY = 0;
            CenterCamera(true);
            score = 0;
            combo = 0;
            maxCombo = 0;
            newRecord = false;
            power = 0;
            chargeMs = 0;
            parts.Clear();
            texts.Clear();
            rings.Clear();
            trail.Clear();
            shake = 0;
            flash = 0;
            scorePop = 0;
            overT = 0;
            punch = 0;
            banner = null;
            // themeScore is set to 0 directly, so a restarted game shows the first theme at once
            // instead of fading back.
            themeScore = 0;
            lastThemeIndex = 0;
            // Reset(true) returns to the Ready title screen, and Reset(false) goes straight to
            // Idle for an immediate retry.
            state = keepReady ? GameState.Ready : GameState.Idle;
            // Until the splash has been left once, a Reset(true) goes back to the splash screen
            // with its timer restarted.
            if (keepReady && !splashDone) { state = GameState.Splash; splashT = 0; }
        }

        private void CenterCamera(bool instant)
        {
            // The target is the midpoint between the current and next box centres, so both stay in
            // frame. With instant, the eased position jumps there as well.
            Box c = CurBox();
            Box n = NextBox();
            camTX = (c.X + (n != null ? n.X : c.X)) * 0.5;
            camTY = (c.Y + (n != null ? n.Y : c.Y)) * 0.5;
            if (instant) { camX = camTX; camY = camTY; }
        }

        // ---------- 开屏与协议 ----------
        public void LeaveSplash()
        {
            // LeaveSplash does not touch an overlay that is already open. It only opens the
            // agreement when the stored version did not match.
            splashDone = true;
            if (state == GameState.Splash) state = GameState.Ready;
            if (!agreed) OverlayState = Overlay.Agreement;
        }

        public void AgreeAll()
        {
            // AgreeAll stores the same version string that the constructor compares against, so
            // the agreement stays accepted only for this exact value.
            agreed = true;
            Settings.Set("agreed", "1.1.0");
            OverlayState = Overlay.None;
            splashDone = true;
            if (state == GameState.Splash) state = GameState.Ready;
            audio.StartSound();
        }

        public void SetOverlay(Overlay o) { OverlayState = o; }
        public void SetAgChecked(bool v) { agChecked = v; }

        /// <summary>
        /// JumpToDisclaimer only sets the flag and resets the scroll. The next DrawAgreement
        /// replaces the scroll with the measured disclaimer offset.
        /// </summary>
        public void JumpToDisclaimer()
        {
            agJumpToDisclaimer = true;
            agScroll = 0;
        }

        /// <summary>
        /// The upper bound comes from the last drawn layout. Before the agreement has ever been
        /// drawn it is 0, so any value clamps to 0.
        /// </summary>
        public void SetAgScroll(double v) { agScroll = Data.Clamp(v, 0, Math.Max(0, agMaxScroll)); }
        public void SetAgScrollBounds(double max) { agMaxScroll = max; }

        public void ToggleMute()
        {
            // Muting during a charge also stops the charge sound at once. The new flag is written
            // as "1" or "0".
            audio.Muted = !audio.Muted;
            if (audio.Muted) audio.ChargeStop();
            Settings.Set("muted", audio.Muted ? "1" : "0");
        }

        // ===================================================================
        // 更新
        // ===================================================================
        public void Press()
        {
            // From Ready the first press only leaves the title screen. It does not start a charge
            // in the same press.
            if (state == GameState.Ready)
            {
                state = GameState.Idle; audio.StartSound(); return;
            }
            // On the game-over screen presses do nothing for the first 0.45 s, so a press held
            // from the failed jump does not restart at once.
            if (state == GameState.Over) { if (overT > 0.45) { Reset(false); audio.StartSound(); } return; }
            // Presses are ignored while jumping, falling, on the splash screen or already
            // charging.
            if (state != GameState.Idle) return;
            state = GameState.Charging;
            chargeMs = 0;
            power = 0;
            audio.ChargeStart();
        }

        public void Release()
        {
            // Release is a no-op outside Charging. This lets OnRelease call it on every pointer
            // release.
            if (state != GameState.Charging) return;
            audio.ChargeStop();
            // Power is the fraction of the maximum charge time. Update also calls Release on its
            // own after 2500 ms.
            DoJump(Data.Clamp(chargeMs / Cfg.MaxChargeMs, 0, 1));
        }

        private void DoJump(double p)
        {
            Box a = CurBox();
            Box b = NextBox();
            // DoJump needs both the current box and the target box.
            if (a == null || b == null) return;
            double dist = DistanceForPower(p);
            string axis = b.Axis;
            double sx = charX, sy = charY;
            // The landing point is always dist ahead of the player along the target's axis. The
            // jump never aims sideways.
            double ex = sx + (axis == "x" ? dist : 0);
            double ey = sy + (axis == "y" ? dist : 0);
            // need is the signed distance to the target centre along that axis. Land compares dist
            // with its absolute value, and its sign gives the spin direction.
            double need = axis == "x" ? (b.X - sx) : (b.Y - sy);
            jump = new JumpState
            {
                Sx = sx,
                Sy = sy,
                Ex = ex,
                Ey = ey,
                Axis = axis,
                Dist = dist,
                Need = Math.Abs(need),
                T = 0,
                Dur = Data.Clamp(0.34 + dist * 0.085, 0.34, 0.62),
                Amp = 0.42 + dist * 0.30,
                Power = p,
                DirSign = need >= 0 ? 1 : -1
            };
            state = GameState.Jumping;
            power = 0;
            charSpin = 0;
            // Clearing both spring values lets the squashed take-off box rest at once. Update's
            // spring runs only while Sv or Sq is non-zero.
            a.Sv = 0;
            a.Sq = 0;
            audio.Jump(p);
            // The camera starts gliding toward the midpoint of the take-off and target boxes while
            // the player is in the air.
            camTX = (a.X + b.X) * 0.5;
            camTY = (a.Y + b.Y) * 0.5;
        }

        private void Land()
        {
            // Land has three outcomes: a short hop that stays on the same box, a landing on the
            // target, or a miss that starts a fall.
            Box a = CurBox();
            Box b = NextBox();
            double dist = jump.Dist;
            double need = jump.Need;
            // delta is the signed landing error. A positive value is an overshoot past the target
            // centre, a negative value falls short.
            double delta = dist - need;
            double half = b.Size * 0.5;

            // A hop that ends inside the current box, with 0.02 of margin, keeps the player on the
            // same box. For a size-1 box, any dist up to 0.48 lands here. cur does not change, no
            // points are given, and the combo is reset.
            if (dist <= a.Size * 0.5 - 0.02)
            {
                charX = jump.Ex;
                charY = jump.Ey;
                charAir = 0;
                combo = 0;
                a.Sv += 5.4;
                Puff(jump.Ex, jump.Ey, 6, a.Hue);
                audio.Land();
                state = GameState.Idle;
            }
            else if (Math.Abs(delta) < half - 0.005)
            {
                // The perfect window is a share of the box size set by Cfg.PerfectRatio, but never
                // narrower than 0.035 world units.
                double tol = Math.Max(0.035, b.Size * Cfg.PerfectRatio);
                bool perfect = Math.Abs(delta) <= tol;
                BoxKind bk = Data.Kinds[b.Kind];
                int before = score;
                charX = jump.Ex;
                charY = jump.Ey;
                charAir = 0;
                // cur moves to the target before SpawnNext and CenterCamera run, so those two
                // methods see the new current box.
                cur++;
                b.Sv += 6.2;
                b.Flash = perfect ? 1 : 0.35;
                b.Pop = perfect ? 0.15 : 0.07;
                punch = perfect ? 0.05 : 0.022;
                LandingRing(b, perfect ? 1 : 0.62);
                int gain = 1;
                if (perfect)
                {
                    combo++;
                    if (combo > maxCombo) maxCombo = combo;
                    // A perfect landing gives 2 × min(combo, 6) points: 2 for the first, 6 for the
                    // third, and 12 from the sixth in a row onward.
                    gain = 2 * Math.Min(combo, 6);
                    b.Ring = 1;
                    audio.Perfect(combo);
                    RingBurst(b);
                    // The praise text index follows the combo and stops at the last entry of
                    // Data.Praise.
                    string praise = Data.Praise[Math.Min(combo - 1, Data.Praise.Length - 1)];
                    texts.Add(new FloatText
                    {
                        Wx = b.X,
                        Wy = b.Y,
                        Wz = 0.55,
                        Text = praise + " +" + gain + (combo > 1 ? "  x" + combo : ""),
                        MaxLife = 1.05, Life = 1.05,
                        Size = 8.4 + Math.Min(combo, 6) * 0.45,
                        Col = combo >= 4 ? Data.C("#ffd6f2") : (combo >= 2 ? Data.C("#fff0a8") : Data.C("#fff6c9"))
                    });
                }
                else { combo = 0; a.Sv += 2.2; audio.Land(); }
                int bonus = 0;
                // Bonus boxes add their fixed points to the landing score whether or not the
                // landing was perfect, and they override the flash, ring and pop values set above.
                if (bk.Bonus > 0)
                {
                    bonus = bk.Bonus;
                    b.Flash = 1; b.Ring = 1; b.Pop = 0.2;
                    punch = Math.Max(punch, 0.06);
                    audio.Special(b.Kind);
                    SpecialBurst(b, bk.Hue);
                    texts.Add(new FloatText
                    {
                        Wx = b.X,
                        Wy = b.Y,
                        Wz = 1,
                        Text = bk.Label + " +" + bk.Bonus,
                        MaxLife = 1.25, Life = 1.25,
                        Size = 9.2,
                        Col = Data.C("#a9f0ff")
                    });
                }
                score += gain + bonus;
                scorePop = 1;
                flash = Math.Min(0.5, flash + (perfect ? 0.34 : 0.08));
                Puff(jump.Ex, jump.Ey, perfect ? 14 : 8, b.Hue);
                // Integer division finds crossings. Going from just below a multiple of
                // Cfg.ThemeStep to at or above it shows the scene banner. Otherwise, crossing a
                // multiple of Cfg.Milestone shows a score banner. A landing that crosses both
                // shows only the scene banner.
                int themeIndex = score / Cfg.ThemeStep;
                if (themeIndex > before / Cfg.ThemeStep)
                {
                    ShowBanner("进入 · " + Data.Themes[themeIndex % Data.Themes.Length].Name, "新场景解锁");
                    audio.Milestone();
                }
                else if (score / Cfg.Milestone > before / Cfg.Milestone)
                {
                    // The subtitle says the record is being broken when the score has reached
                    // best, because best itself is updated only at game over.
                    ShowBanner(score + " 分", score >= best ? "正在刷新纪录" : ("最高 " + Math.Max(best, score)));
                    audio.Milestone();
                }
                // The order matters: SpawnNext must add the new target before CenterCamera reads
                // NextBox, and TrimBoxes runs last so it uses the new cur.
                SpawnNext(b);
                CenterCamera(false);
                TrimBoxes();
                state = GameState.Idle;
                if (score > best) newRecord = true;
            }
            else
            {
                state = GameState.Falling;
                // A fall switches to screen-space physics, starting from the projected landing
                // point.
                PointF p0 = Proj(jump.Ex, jump.Ey, 0);
                fall = new FallState
                {
                    X = p0.X,
                    Y = p0.Y,
                    Vx = (jump.Axis == "x" ? 1 : -1) * 130 * (delta > 0 ? 1.5 : 0.6),
                    Vy = 20 - jump.Power * 120,
                    Rot = charSpin,
                    Vrot = jump.DirSign * 6.5,
                    Ground = p0.Y
                };
                charAir = 0;
                combo = 0;
                shake = 0.75;
                audio.Fail();
            }
        }

        private void FinishFall()
        {
            // FinishFall is the only place where best is written to Settings.
            state = GameState.Over;
            overT = 0;
            if (score > best)
            {
                best = score;
                newRecord = true;
                Settings.Set("best", best.ToString());
            }
        }

        private void TrimBoxes()
        {
            // TrimBoxes drops the oldest boxes while more than 8 are held and the oldest is more
            // than two behind cur. With cur = 10, boxBase = 0 and 12 boxes, four are removed,
            // which leaves 8 boxes starting at absolute index 4.
            while (boxes.Count > 8 && boxBase < cur - 2)
            {
                boxes.RemoveAt(0);
                boxBase++;
            }
        }

        // ---------- 特效生成 ----------
        private void Puff(double wx, double wy, int n, double hue)
        {
            // Puff particles start at the projected floor point. Their horizontal spread is twice
            // their vertical spread, and their upward speed is scaled by 0.45 with an extra 40
            // px/s upward kick, so the burst lies flat on the isometric floor.
            PointF p = Proj(wx, wy, 0);
            for (int i = 0; i < n; i++)
            {
                double a = Data.Rand(0, Math.PI * 2);
                double r = Data.Rand(40, 150);
                parts.Add(new Particle
                {
                    X = p.X + Math.Cos(a) * 6,
                    Y = p.Y + Math.Sin(a) * 3,
                    Vx = Math.Cos(a) * r,
                    Vy = Math.Sin(a) * r * .45 - 40,
                    G = 320,
                    R = Data.Rand(1.6, 3.6),
                    Life = Data.Rand(0.3, 0.62),
                    MaxLife = 0.62,
                    Col = Data.Hsl(hue, 95, Data.Rand(72, 92))
                });
            }
        }
        private void RingBurst(Box b)
        {
            PointF p = Proj(b.X, b.Y, 0);
            // The twelve particles are spaced evenly around the circle, and their random speeds
            // give a ragged star. Every other one is white.
            for (int i = 0; i < 12; i++)
            {
                double a = i / 12.0 * Math.PI * 2;
                parts.Add(new Particle
                {
                    X = p.X,
                    Y = p.Y,
                    Vx = Math.Cos(a) * Data.Rand(90, 210),
                    Vy = Math.Sin(a) * Data.Rand(40, 110) - 60,
                    G = 420,
                    R = Data.Rand(1.8, 3.4),
                    Life = Data.Rand(0.4, 0.85),
                    MaxLife = 0.85,
                    Col = i % 2 == 0 ? Data.C("#fff3b0") : Color.White
                });
            }
        }
        private void LandingRing(Box b, double strength)
        {
            PointF p = Proj(b.X, b.Y, 0);
            rings.Add(new Ring
            {
                X = p.X,
                Y = p.Y,
                R = K * .16 * b.Size,
                MaxR = K * (0.42 + 0.30 * strength) * b.Size,
                Life = .45, MaxLife = .45,
                Flat = .5, W = 2.2,
                Col = Data.C("#fff4c8")
            });
        }
        private void SpecialBurst(Box b, double hue)
        {
            PointF p = Proj(b.X, b.Y, 0);
            for (int i = 0; i < 16; i++)
            {
                // Sixteen directions are each jittered by ±0.2 rad, and every third particle is
                // white instead of the box hue.
                double a = i / 16.0 * Math.PI * 2 + Data.Rand(-.2, .2);
                double r = Data.Rand(120, 260);
                parts.Add(new Particle
                {
                    X = p.X,
                    Y = p.Y,
                    Vx = Math.Cos(a) * r,
                    Vy = Math.Sin(a) * r * .5 - 120,
                    G = 460,
                    R = Data.Rand(2.0, 4.2),
                    Life = Data.Rand(0.5, 0.95),
                    MaxLife = 0.95,
                    Col = i % 3 == 0 ? Color.White : Data.Hsl(hue, 95, Data.Rand(74, 92))
                });
            }
            rings.Add(new Ring
            {
                X = p.X,
                Y = p.Y,
                R = K * .2,
                MaxR = K * 1.1,
                Life = .6, MaxLife = .6,
                Flat = .5, W = 3,
                Col = Data.C("#bef0ff")
            });
        }

        private void ShowBanner(string text, string sub)
        {
            // ShowBanner replaces any banner already showing, and the new one lasts 1.5 s.
            banner = new Banner { Text = text, Sub = sub, Life = 1.5, MaxLife = 1.5 };
        }

        // ---------- 每帧 ----------
        public void Update()
        {
            // dt is taken from the stopwatch. The very first frame, when lastSec is still 0, uses
            // 16 ms.
            double now = clock.Elapsed.TotalSeconds;
            double dt = lastSec == 0 ? 0.016 : now - lastSec;
            lastSec = now;
            // The clamp caps each step at 50 ms, so a stalled frame cannot move a jump or fall
            // across a large part of its path in one step.
            dt = Data.Clamp(dt, 0.0005, 0.05);
            anim += dt;

            // The splash countdown pauses while any overlay is open.
            if (state == GameState.Splash && OverlayState == Overlay.None)
            {
                splashT += dt;
                if (splashT >= AppInfo.SponsorDuration) LeaveSplash();
            }

            if (shake > 0) shake = Math.Max(0, shake - dt * 1.8);
            if (flash > 0) flash = Math.Max(0, flash - dt * 3.1);
            if (scorePop > 0) scorePop = Math.Max(0, scorePop - dt * 2.4);
            if (punch > 0) punch = Math.Max(0, punch - dt * .42);
            // These exponential eases do not depend on the frame rate. Each frame covers 1 −
            // e^(−rate·dt) of the remaining gap, for example about 2.5% per 16 ms frame at rate
            // 1.6.
            themeScore += (score - themeScore) * (1 - Math.Exp(-1.6 * dt));
            sceneShift += ((state == GameState.Ready ? H * .14 : 0) - sceneShift) * (1 - Math.Exp(-7 * dt));
            zoom += ((state == GameState.Ready ? .78 : 1) - zoom) * (1 - Math.Exp(-6 * dt));
            // K and Kz are rebuilt from KBase every frame, which applies the current zoom and
            // punch.
            K = KBase * zoom * (1 + punch);
            Kz = K * .5;
            ThemeInfo ti = CurrentTheme();
            // The music is transposed by one of five intervals chosen by the unwrapped theme
            // index, wrapped safely for negative values.
            audio.SetTranspose(new[] { 0, 2, 4, 7, 9 }[((ti.Index % 5) + 5) % 5]);
            // themeScore trails score, so this change can arrive some frames after Land has shown
            // its own scene banner, and ShowBanner then replaces that banner. No banner is shown
            // on the title, the splash screen or under an overlay, but the index is still
            // recorded.
            if (ti.Index != lastThemeIndex)
            {
                lastThemeIndex = ti.Index;
                if (state != GameState.Ready && state != GameState.Splash && OverlayState == Overlay.None)
                    ShowBanner("进入 · " + Data.Themes[((ti.Index % Data.Themes.Length) + Data.Themes.Length) % Data.Themes.Length].Name, "新场景");
            }

            // charging
            if (state == GameState.Charging)
            {
                // Charge time counts in milliseconds. The current box is squashed by up to 0.42 as
                // power rises, and Sv stays 0 so the spring does not push back while holding.
                chargeMs += dt * 1000;
                power = Data.Clamp(chargeMs / Cfg.MaxChargeMs, 0, 1);
                audio.ChargeSet(power);
                Box c = CurBox();
                if (c != null)
                {
                    c.Sq = power * .42;
                    c.Sv = 0;
                }
                // A charge held longer than 2500 ms jumps on its own.
                if (chargeMs > 2500) Release();
            }

            // camera
            camX += (camTX - camX) * (1 - Math.Exp(-5.5 * dt));
            camY += (camTY - camY) * (1 - Math.Exp(-5.5 * dt));

            // jump
            if (state == GameState.Jumping && jump != null)
            {
                // jump.T is normalised progress. Position is interpolated linearly, and height
                // follows a parabola that reaches Amp at t = 0.5, since 4 × 0.25 = 1.
                jump.T += dt / jump.Dur;
                double t = Data.Clamp(jump.T, 0, 1);
                charX = Data.Lerp(jump.Sx, jump.Ex, t);
                charY = Data.Lerp(jump.Sy, jump.Ey, t);
                charAir = 4 * jump.Amp * t * (1 - t);
                charSpin = jump.DirSign * t * Math.PI * 2;
                trailT += dt;
                // A trail ghost is added every 30 ms of flight, and each one fades over 0.34 s.
                if (trailT > 0.03)
                {
                    trailT = 0;
                    trail.Add(new TrailP { X = charX, Y = charY, Z = charAir, Life = .34, MaxLife = .34 });
                }
                // Land runs once, on the frame where progress reaches 1, and it changes the state
                // away from Jumping.
                if (jump.T >= 1) { charAir = 0; Land(); }
            }

            // fall
            if (state == GameState.Falling && fall != null)
            {
                // The fall uses screen pixels with Cfg.Gravity in px/s². It ends when the body is
                // two K below the bottom of the view, or after 1.6 s, whichever comes first.
                fall.T += dt;
                fall.Vy += Cfg.Gravity * dt;
                fall.X += fall.Vx * dt;
                fall.Y += fall.Vy * dt;
                fall.Rot += fall.Vrot * dt;
                if (fall.Y > H + K * 2 || fall.T > 1.6) FinishFall();
            }

            if (state == GameState.Over) overT += dt;

            // boxes
            for (int i = 0; i < boxes.Count; i++)
            {
                Box b = boxes[i];
                // Each box has a damped spring on its squash amount: stiffness 190, damping 15. Sq
                // is limited to −0.10..0.9, bouncing off the lower limit with 35% reversed speed.
                // Very small motion snaps to rest so the check above can skip idle boxes.
                if (b.Sv != 0 || b.Sq != 0)
                {
                    b.Sv += (-190 * b.Sq - 15 * b.Sv) * dt;
                    b.Sq += b.Sv * dt;
                    if (b.Sq < -0.10) { b.Sq = -0.10; b.Sv *= -0.35; }
                    if (b.Sq > 0.9) { b.Sq = 0.9; b.Sv = 0; }
                    if (Math.Abs(b.Sq) < .0015 && Math.Abs(b.Sv) < .02) { b.Sq = 0; b.Sv = 0; }
                }
                if (b.Ring > 0) b.Ring = Math.Max(0, b.Ring - dt * .85);
                if (b.Flash > 0) b.Flash = Math.Max(0, b.Flash - dt * 1.9);
                if (b.Pop > 0) b.Pop = Math.Max(0, b.Pop - dt * .5);
            }
            // The effect lists are walked backwards so that RemoveAt does not skip the element
            // after a removed one.
            for (int i = parts.Count - 1; i >= 0; i--)
            {
                var pp = parts[i];
                pp.Life -= dt;
                if (pp.Life <= 0) { parts.RemoveAt(i); continue; }
                pp.Vy += pp.G * dt;
                pp.X += pp.Vx * dt;
                pp.Y += pp.Vy * dt;
            }
            for (int i = texts.Count - 1; i >= 0; i--)
            {
                texts[i].Life -= dt;
                if (texts[i].Life <= 0) texts.RemoveAt(i);
            }
            for (int i = trail.Count - 1; i >= 0; i--)
            {
                trail[i].Life -= dt;
                if (trail[i].Life <= 0) trail.RemoveAt(i);
            }
            for (int i = rings.Count - 1; i >= 0; i--)
            {
                rings[i].Life -= dt;
                if (rings[i].Life <= 0) rings.RemoveAt(i);
            }
            if (banner != null)
            {
                banner.Life -= dt;
                if (banner.Life <= 0) banner = null;
            }
            DebugTick(dt);
        }

        private double lastSec;

        private double dbgT;
        /// <summary>
        /// DebugTick runs only when the BENG_DEBUG_LOG environment variable names a file. It then
        /// overwrites that file with one status line every 0.25 s, and any write error is ignored.
        /// </summary>
        private void DebugTick(double dt)
        {
            string path = Environment.GetEnvironmentVariable("BENG_DEBUG_LOG");
            if (string.IsNullOrEmpty(path)) return;
            dbgT += dt;
            if (dbgT < .25) return;
            dbgT = 0;
            try
            {
                File.WriteAllText(path,
                    "state=" + state + " score=" + score + " combo=" + combo +
                    " theme=" + CurrentTheme().Name + " overlay=" + OverlayState +
                    " best=" + best + " ver=1.1.0 hold=" + (int)Math.Round(PerfectHoldMs()) + "\r\n");
            }
            catch (Exception) { }
        }

        // ===================================================================
        // 渲染
        // ===================================================================
        private void InitFormats()
        {
            // Draw calls InitFormats while the font cache is empty, which is only until the first
            // call to F.
            sfCenter.Alignment = StringAlignment.Center;
            sfCenter.LineAlignment = StringAlignment.Center;
            sfLeft.Alignment = StringAlignment.Near;
            sfLeft.LineAlignment = StringAlignment.Center;
            sfWrap.Alignment = StringAlignment.Center;
            sfWrap.LineAlignment = StringAlignment.Center;
        }
        private SolidBrush Br(Color c)
        {
            // Br looks up a brush by its packed ARGB value. After more than 500 distinct colours
            // the cache is emptied and filled again, which keeps its size bounded when alpha-faded
            // colours keep changing.
            int key = c.ToArgb();
            SolidBrush b;
            if (brushCache.TryGetValue(key, out b)) return b;
            if (brushCache.Count > 500) brushCache.Clear();
            b = new SolidBrush(c);
            brushCache[key] = b;
            return b;
        }
        private Font F(double size, bool bold)
        {
            // The size is rounded to whole pixels with a minimum of 6, so similar fractional sizes
            // share a cached font.
            int s = (int)Math.Round(size);
            if (s < 6) s = 6;
            string key = s + (bold ? "b" : "n");
            Font f;
            if (fontCache.TryGetValue(key, out f)) return f;
            try
            {
                f = new Font("Microsoft YaHei", s, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
            }
            catch (Exception)
            {
                // If creating the named family throws, the generic sans-serif family at the same
                // pixel size is used and cached under the same key.
                f = new Font(FontFamily.GenericSansSerif, s, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
            }
            fontCache[key] = f;
            return f;
        }

        private static void Rounded(GraphicsPath p, double x, double y, double w, double h, double r)
        {
            // The corner radius is capped at half of the smaller side, so h / 2 gives a full pill
            // shape.
            r = Math.Min(r, Math.Min(w, h) / 2);
            float fx = (float)x, fy = (float)y, fw = (float)w, fh = (float)h, fr = (float)r;
            p.AddArc(fx, fy, fr * 2, fr * 2, 180, 90);
            p.AddArc(fx + fw - fr * 2, fy, fr * 2, fr * 2, 270, 90);
            p.AddArc(fx + fw - fr * 2, fy + fh - fr * 2, fr * 2, fr * 2, 0, 90);
            p.AddArc(fx, fy + fh - fr * 2, fr * 2, fr * 2, 90, 90);
            p.CloseFigure();
        }

        private static void QuadTo(GraphicsPath p, float cx, float cy, float x, float y)
        {
            // GraphicsPath has no quadratic curve. QuadTo turns one into a cubic Bezier by placing
            // both cubic control points two thirds of the way toward the quadratic control point.
            // It starts from the path's last point, so the path must already contain a point.
            PointF[] pts = p.PathPoints;
            PointF prev = pts[pts.Length - 1];
            float c1x = prev.X + 2f / 3 * (cx - prev.X), c1y = prev.Y + 2f / 3 * (cy - prev.Y);
            float c2x = x + 2f / 3 * (cx - x), c2y = y + 2f / 3 * (cy - y);
            p.AddBezier(prev.X, prev.Y, c1x, c1y, c2x, c2y, x, y);
        }

        private void Polygon(Graphics g, Brush brush, PointF[] pts)
        {
            // Polygon skips point arrays that cannot form a filled area.
            if (pts.Length < 3) return;
            g.FillPolygon(brush, pts);
        }

        // ---------- 材质：背景 ----------
        private void DrawBackground(Graphics g)
        {
            // The background gradient runs diagonally from the top-left to 35% of the width at the
            // bottom, through the theme's four colours at 0, 0.42, 0.75 and 1.
            ThemeInfo th = CurrentTheme();
            using (LinearGradientBrush bg = new LinearGradientBrush(
                new PointF(0, 0), new PointF((float)(W * 0.35), (float)H), th.Bg[0], th.Bg[3]))
            {
                ColorBlend cb = new ColorBlend(4);
                cb.Colors = new[] { th.Bg[0], th.Bg[1], th.Bg[2], th.Bg[3] };
                cb.Positions = new[] { 0f, 0.42f, 0.75f, 1f };
                bg.InterpolationColors = cb;
                g.FillRectangle(bg, 0, 0, (int)W + 1, (int)H + 1);
            }
            // The glow disc's radius is 72% of the larger view side. It is centred just above the
            // camera focus and fades from 20% opacity to clear.
            double aR = Math.Max(W, H) * 0.72;
            using (GraphicsPath gp = new GraphicsPath())
            {
                gp.AddEllipse((float)(Ax - aR), (float)(Ay - H * 0.05 - aR), (float)(aR * 2), (float)(aR * 2));
                using (PathGradientBrush pgb = new PathGradientBrush(gp))
                {
                    pgb.CenterColor = Data.Alpha(th.Glow, 0.20);
                    pgb.SurroundColors = new[] { Data.Alpha(th.Glow, 0) };
                    g.FillPath(pgb, gp);
                }
            }
            // Sixteen soft blobs get fixed positions from their index through modulo arithmetic,
            // so they never move randomly. They shift against camera travel at four parallax
            // speeds (0.25 to 0.91) to suggest depth.
            double pcx = camX - camOX, pcy = camY - camOY;
            for (int i = 0; i < 16; i++)
            {
                double a = i * 97.3;
                double sp = 0.25 + (i % 4) * 0.22;
                double x = (((a * 13.7) % 1.2) - 0.1) * W - pcx * 90 * sp;
                double y = (((a * 7.31) % 1.0)) * H - pcy * 70 * sp;
                double s = (0.02 + (i % 5) * 0.012) * Math.Min(W, H);
                // The blob's X wraps into the range −0.2 W .. 1.2 W. A blob that scrolls off one
                // side comes back on the other.
                double px = ((x % (W * 1.4)) + W * 1.4) % (W * 1.4) - W * 0.2;
                Color col = (i % 2 == 0) ? Color.White : Data.C("#9fc0ff");
                g.FillEllipse(Br(Data.Alpha(col, 0.06 + (i % 3) * 0.02)), (float)(px - s), (float)(y - s), (float)(s * 2), (float)(s * 2));
            }
        }

        // ---------- 材质：方块几何 ----------
        private BoxGeo Geom(Box b)
        {
            // Cx and Cy give the centre of the top face. Hw is the pixel half-width of the
            // diamond, S × K for size S, and Hh is the matching half-height. A squash shortens the
            // column, and Cy moves down by the lost height so the box base stays in place.
            PointF c = Proj(b.X, b.Y, 0);
            double S = b.Size;
            double sq = b.Sq;
            double pop = 1 + b.Pop;
            double hh0 = Cfg.ColHeight * Kz;
            // At full charge squash (Sq = 0.42) the column keeps about 82% of its height, since 1
            // − 0.42 × 0.42 ≈ 0.82.
            double hh = hh0 * (1 - .42 * sq);
            return new BoxGeo
            {
                Cx = c.X,
                Cy = c.Y + (hh0 - hh),
                Hw = S * pop * K,
                Hh = S * pop * Kz * (1 - .22 * sq),
                ColH = hh
            };
        }

        private void DrawBox(Graphics g, Box b)
        {
            BoxGeo geo = Geom(b);
            // Boxes far outside the view are skipped, with 40 to 80 px of margin so glows and
            // shadows at the edges are not cut off.
            if (geo.Cx + geo.Hw < -40 || geo.Cx - geo.Hw > W + 40) return;
            if (geo.Cy - geo.Hh < -60 || geo.Cy + geo.Hh + geo.ColH > H + 80) return;

            double sat = b.Sat;
            double light = b.Light;
            // The flash lifts only the top face toward white. The two side faces move between
            // fixed darker lightness values, which keeps the box looking solid.
            Color top = Data.Hsl(b.Hue, sat, b.Flash > 0 ? Data.Lerp(light, 100, b.Flash) : light);
            Color east = Data.Hsl(b.Hue, sat * .82, Data.Lerp(light - 15, light + 6, b.Flash));
            Color south = Data.Hsl(b.Hue, sat * .68, Data.Lerp(light - 27, light - 14, b.Flash));

            // The soft ground shadow sits just below the column base.
            double ry = geo.Cy + geo.Hh + geo.ColH + Kz * 0.12;
            g.FillEllipse(Br(Color.FromArgb(56, 10, 14, 34)), (float)(geo.Cx - geo.Hw * .95), (float)(ry - geo.Hh * .8), (float)(geo.Hw * 1.9), (float)(geo.Hh * 1.6));

            // Every kind other than "normal" gets a hue-tinted glow, 1.6 half-widths in radius,
            // behind it.
            if (b.Kind != "normal")
            {
                double gr = geo.Hw * 1.6;
                using (GraphicsPath gp = new GraphicsPath())
                {
                    gp.AddEllipse((float)(geo.Cx - gr), (float)(geo.Cy - gr), (float)(gr * 2), (float)(gr * 2));
                    using (PathGradientBrush pgb = new PathGradientBrush(gp))
                    {
                        pgb.CenterColor = Data.Alpha(Data.Hsl(b.Hue, 95, 78), 0.45);
                        pgb.SurroundColors = new[] { Data.Alpha(Data.Hsl(b.Hue, 95, 78), 0) };
                        g.FillPath(pgb, gp);
                    }
                }
            }

            // E is the right side face and So the left. Both run from the top face's side vertex
            // down the column height. Sides and their shading are drawn before the top, so the top
            // face covers their upper edges.
            PointF[] E = {
                new PointF((float)(geo.Cx + geo.Hw), (float)(geo.Cy)),
                new PointF((float)(geo.Cx), (float)(geo.Cy + geo.Hh)),
                new PointF((float)(geo.Cx), (float)(geo.Cy + geo.Hh + geo.ColH)),
                new PointF((float)(geo.Cx + geo.Hw), (float)(geo.Cy + geo.ColH))
            };
            PointF[] So = {
                new PointF((float)(geo.Cx - geo.Hw), (float)(geo.Cy)),
                new PointF((float)(geo.Cx), (float)(geo.Cy + geo.Hh)),
                new PointF((float)(geo.Cx), (float)(geo.Cy + geo.Hh + geo.ColH)),
                new PointF((float)(geo.Cx - geo.Hw), (float)(geo.Cy + geo.ColH))
            };
            Polygon(g, Br(east), E);
            Polygon(g, Br(south), So);
            // A vertical gradient darkens the lower part of both side faces, from clear at 60% of
            // the top face's lower half to 107/255 alpha at the base.
            using (LinearGradientBrush shade = new LinearGradientBrush(
                new PointF(0, (float)(geo.Cy + geo.Hh * .6)), new PointF(0, (float)(geo.Cy + geo.Hh + geo.ColH)),
                Color.FromArgb(0, 8, 10, 26), Color.FromArgb(107, 8, 10, 26)))
            {
                Polygon(g, shade, E);
                Polygon(g, shade, So);
            }
            PointF[] Top = {
                new PointF((float)(geo.Cx), (float)(geo.Cy - geo.Hh)),
                new PointF((float)(geo.Cx + geo.Hw), (float)(geo.Cy)),
                new PointF((float)(geo.Cx), (float)(geo.Cy + geo.Hh)),
                new PointF((float)(geo.Cx - geo.Hw), (float)(geo.Cy))
            };
            Polygon(g, Br(top), Top);
            using (Pen rim = new Pen(Color.FromArgb(90, 255, 255, 255), (float)Math.Max(1, K * .012)))
            {
                g.DrawPolygon(rim, Top);
            }
            DrawBoxDeco(g, b, geo);
            if (b.Ring > 0)
            {
                using (Pen rp = new Pen(Data.Alpha(Data.C("#fff8d0"), Math.Min(1, b.Ring) * .85), (float)Math.Max(1.4, K * .016)))
                {
                    g.DrawEllipse(rp, (float)(geo.Cx - geo.Hw * .42), (float)(geo.Cy - geo.Hh * .42), (float)(geo.Hw * .84), (float)(geo.Hh * .84));
                }
            }
        }

        private void DrawBoxDeco(Graphics g, Box b, BoxGeo geo)
        {
            BoxKind bk;
            // Kinds that are unknown or have no decoration draw nothing extra.
            if (!Data.Kinds.TryGetValue(b.Kind, out bk) || bk.Deco == null) return;
            if (bk.Deco == "well")
            {
                using (Pen p = new Pen(Color.FromArgb(140, 255, 255, 255), (float)Math.Max(1, K * .014)))
                {
                    // The "well" decoration draws three concentric rings at 38%, 76% and 114% of
                    // the top face, plus eight rivets around it at 88% of its radius.
                    for (int i = 1; i <= 3; i++)
                        g.DrawEllipse(p, (float)(geo.Cx - geo.Hw * .19 * i), (float)(geo.Cy - geo.Hh * .19 * i), (float)(geo.Hw * .38 * i), (float)(geo.Hh * .38 * i));
                }
                for (int i = 0; i < 8; i++)
                {
                    double a = i / 8.0 * Math.PI * 2;
                    double x = geo.Cx + Math.Cos(a) * geo.Hw * .88;
                    double y = geo.Cy + Math.Sin(a) * geo.Hh * .88;
                    double rr = Math.Max(1.1, K * .012);
                    g.FillEllipse(Br(Color.FromArgb(128, 255, 255, 255)), (float)(x - rr), (float)(y - rr), (float)(rr * 2), (float)(rr * 2));
                }
            }
            else if (bk.Deco == "gift")
            {
                // The gift ribbons are built in world coordinates and projected, so both straps
                // follow the isometric diamond instead of the screen axes.
                double rb = b.Size * .115;
                double rc = b.Size * .50;
                PointF[] B1 = {
                    Proj(b.X - rb, b.Y - rc, 0), Proj(b.X + rb, b.Y - rc, 0), Proj(b.X + rb, b.Y + rc, 0), Proj(b.X - rb, b.Y + rc, 0)
                };
                Polygon(g, Br(Color.FromArgb(230, 255, 255, 255)), B1);
                PointF[] B2 = {
                    Proj(b.X - rc, b.Y - rb, 0), Proj(b.X + rc, b.Y - rb, 0), Proj(b.X + rc, b.Y + rb, 0), Proj(b.X - rc, b.Y + rb, 0)
                };
                Polygon(g, Br(Color.FromArgb(230, 255, 255, 255)), B2);
                g.FillEllipse(Br(Data.C("#fff3c4")), (float)(geo.Cx - geo.Hw * .21), (float)(geo.Cy - geo.Hh * .13), (float)(geo.Hw * .20), (float)(geo.Hh * .26));
                g.FillEllipse(Br(Data.C("#fff3c4")), (float)(geo.Cx + geo.Hw * .01), (float)(geo.Cy - geo.Hh * .13), (float)(geo.Hw * .20), (float)(geo.Hh * .26));
                g.FillEllipse(Br(Data.C("#ffd98a")), (float)(geo.Cx - geo.Hw * .055), (float)(geo.Cy - geo.Hh * .08), (float)(geo.Hw * .11), (float)(geo.Hh * .16));
            }
            else if (bk.Deco == "music")
            {
                // The music box's glow pulses between 20% and 100% of its base alpha of 90, at 3.4
                // rad/s of animation time.
                double ph = 0.6 + 0.4 * Math.Sin(anim * 3.4);
                g.FillEllipse(Br(Color.FromArgb((int)(90 * ph), 255, 255, 255)), (float)(geo.Cx - geo.Hw * .72), (float)(geo.Cy - geo.Hh * .72), (float)(geo.Hw * 1.44), (float)(geo.Hh * 1.44));
                double r = geo.Hw * .30;
                g.FillEllipse(Br(Color.FromArgb(242, 255, 255, 255)), (float)(geo.Cx - r * .69), (float)(geo.Cy - r * .02), (float)(r * .68), (float)(r * .48));
                g.FillEllipse(Br(Color.FromArgb(242, 255, 255, 255)), (float)(geo.Cx + r * .41), (float)(geo.Cy - r * .22), (float)(r * .68), (float)(r * .48));
                using (Pen bp = new Pen(Color.FromArgb(242, 255, 255, 255), (float)Math.Max(1.4, r * .14)))
                {
                    bp.StartCap = LineCap.Round;
                    bp.EndCap = LineCap.Round;
                    g.DrawLine(bp, (float)(geo.Cx - r * .01), (float)(geo.Cy + r * .2), (float)(geo.Cx - r * .01), (float)(geo.Cy - r * .7));
                    g.DrawLine(bp, (float)(geo.Cx - r * .01), (float)(geo.Cy - r * .7), (float)(geo.Cx + r * 1.09), (float)(geo.Cy - r * .9));
                    g.DrawLine(bp, (float)(geo.Cx + r * 1.09), (float)(geo.Cy - r * .9), (float)(geo.Cx + r * 1.09), (float)(geo.Cy));
                }
            }
        }

        // ---------- 材质：角色 ----------
        private void DrawShadow(Graphics g, double x, double y, double S, double air)
        {
            // The shadow shrinks and fades as the body rises, fully at 1.2 world units of air. At
            // air 0.6 its size is about 86% and its alpha about 62/255.
            double a = Data.Clamp(air / 1.2, 0, 1);
            double sw = S * .225 * (1 - .28 * a);
            double sh = S * .095 * (1 - .28 * a);
            g.FillEllipse(Br(Color.FromArgb((int)(.36 * (1 - .65 * a) * 255), 10, 14, 34)), (float)(x - sw), (float)(y - sh), (float)(sw * 2), (float)(sh * 2));
        }

        private void DrawCharacter(Graphics g, double x, double y, double S, double squash, double spin, double alpha)
        {
            // Squash widens the body by up to 26% and shortens it by up to 44%. Drawing is done in
            // a local frame whose origin is at the feet, with negative Y pointing up.
            double sx = 1 + squash * .26, sy = 1 - squash * .44;
            double w = S * .185, top = S * .122, h = S * .66, head = S * .175;
            double headY = h + head * .92;
            // g.Transform returns a copy, so save keeps the untouched matrix for the restore at
            // the end. Matrix operations compose in prepend order, so a local point is scaled
            // first, then rotated about a pivot half the size above the feet, then moved to (x,
            // y).
            Matrix save = g.Transform;
            Matrix m = g.Transform;
            m.Translate((float)x, (float)y);
            m.Translate(0, (float)(-S * .5));
            m.Rotate((float)(spin * 180.0 / Math.PI));
            m.Scale((float)sx, (float)sy);
            m.Translate(0, (float)(S * .5));
            g.Transform = m;

            using (GraphicsPath aura = new GraphicsPath())
            {
                double ar = S * .75;
                aura.AddEllipse((float)(-ar), (float)(-S * .62 - ar * .6), (float)(ar * 2), (float)(ar * 2));
                using (PathGradientBrush pgb = new PathGradientBrush(aura))
                {
                    // alpha fades the aura and the body gradient, which the fall animation uses as
                    // the body drops away.
                    pgb.CenterColor = Color.FromArgb((int)(60 * alpha), 210, 225, 255);
                    pgb.SurroundColors = new[] { Color.FromArgb(0, 210, 225, 255) };
                    g.FillPath(pgb, aura);
                }
            }
            using (GraphicsPath body = new GraphicsPath())
            {
                // The body outline runs up the left side with a Bezier, across a flat top, and
                // down the right side. A quadratic belly curve then closes it, dipping 7.5% of the
                // size below the feet.
                body.AddBezier((float)(-w), 0, (float)(-w), (float)(-h * .42), (float)(-top), (float)(-h * .66), (float)(-top), (float)(-h));
                body.AddLine((float)(-top), (float)(-h), (float)top, (float)(-h));
                body.AddBezier((float)top, (float)(-h), (float)top, (float)(-h * .66), (float)w, (float)(-h * .42), (float)w, 0);
                QuadTo(body, 0, (float)(S * .075), (float)(-w), 0);
                body.CloseFigure();
                using (LinearGradientBrush bg = new LinearGradientBrush(
                    new PointF((float)(-w), 0), new PointF((float)w, 0),
                    Color.FromArgb((int)(255 * alpha), 255, 255, 255), Color.FromArgb((int)(255 * alpha), 211, 217, 240)))
                {
                    ColorBlend cb = new ColorBlend(3);
                    cb.Colors = new[] { Data.Alpha(Color.White, alpha), Data.Alpha(Data.C("#f3f5ff"), alpha), Data.Alpha(Data.C("#d3d9f0"), alpha) };
                    cb.Positions = new[] { 0f, 0.55f, 1f };
                    bg.InterpolationColors = cb;
                    g.FillPath(bg, body);
                }
            }
            g.FillEllipse(Br(Data.C("#f2f4ff")), (float)(-head), (float)(-headY - head), (float)(head * 2), (float)(head * 2));

            g.Transform = save;
        }

        private void DrawEffects(Graphics g)
        {
            for (int i = 0; i < parts.Count; i++)
            {
                var p = parts[i];
                // A particle's alpha follows its remaining share of life.
                double life = Data.Clamp(p.Life / p.MaxLife, 0, 1);
                g.FillEllipse(Br(Data.Alpha(p.Col, life * 0.95)), (float)(p.X - p.R), (float)(p.Y - p.R), (float)(p.R * 2), (float)(p.R * 2));
            }
            for (int i = 0; i < rings.Count; i++)
            {
                var r = rings[i];
                // t is ring progress from 0 to 1. The radius grows linearly from R to MaxR while
                // the opacity falls from 0.8 to 0, and the pen thins to half its width with a
                // minimum of 1.2 px.
                double t = 1 - r.Life / r.MaxLife;
                double rad = Data.Lerp(r.R, r.MaxR, t);
                using (Pen pen = new Pen(Data.Alpha(r.Col, Data.Clamp(1 - t, 0, 1) * 0.8), (float)Math.Max(1.2, r.W * (1 - t * 0.5))))
                {
                    g.DrawEllipse(pen, (float)(r.X - rad), (float)(r.Y - rad * r.Flat), (float)(rad * 2), (float)(rad * 2 * r.Flat));
                }
            }
        }

        private void DrawTexts(Graphics g)
        {
            for (int i = 0; i < texts.Count; i++)
            {
                var t = texts[i];
                // Floating text rises 0.9 world units above its start height over its life. It
                // stays fully opaque while more than 62.5% of its life remains, then fades out.
                PointF p = Proj(t.Wx, t.Wy, t.Wz + (1 - t.Life / t.MaxLife) * .9);
                double a = Data.Clamp(t.Life / t.MaxLife * 1.6, 0, 1);
                Font f = F(t.Size * Ui, true);
                string s = t.Text;
                SizeF sz = g.MeasureString(s, f);
                using (SolidBrush shadow = new SolidBrush(Color.FromArgb((int)(a * 140), 20, 24, 50)))
                {
                    g.DrawString(s, f, shadow, p.X - sz.Width / 2 + 1.5f, p.Y - sz.Height / 2 + 1.5f);
                }
                g.DrawString(s, f, Br(Data.Alpha(t.Col, a)), p.X - sz.Width / 2, p.Y - sz.Height / 2);
            }
        }

        /// <summary>
        /// Hit includes the edges. An Empty rectangle matches only the exact point (0, 0), which is
        /// how the overlays turn off buttons that are not shown.
        /// </summary>
        private static bool Hit(RectangleF r, PointF p) { return p.X >= r.X && p.X <= r.Right && p.Y >= r.Y && p.Y <= r.Bottom; }
        private static void FillText(Graphics g, string s, Font f, Color c, double x, double y, StringFormat fmt, bool shadow)
        {
            // FillText draws an optional dark copy 1 px down and to the right as a drop shadow.
            if (shadow) g.DrawString(s, f, new SolidBrush(Color.FromArgb(120, 8, 12, 30)), (float)(x + 1), (float)(y + 1), fmt);
            g.DrawString(s, f, new SolidBrush(c), (float)x, (float)y, fmt);
        }

        public void Draw(Graphics g)
        {
            // Draw paints in layers: background, then the world under the scene-shift and shake
            // transform (depth-sorted boxes, charge preview, trail, character, effects, floating
            // text), then the screen flash, HUD, screen-specific cards and the active overlay
            // last, so overlays cover everything.
            if (fontCache.Count == 0) InitFormats();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            g.Clear(Data.C("#0c1026"));

            DrawBackground(g);

            GraphicsState save = g.Save();
            g.TranslateTransform(0, (float)sceneShift);
            // Shake moves the whole world layer by up to 9 px horizontally and 7 px vertically at
            // two different frequencies, so the motion does not repeat as a simple line.
            if (shake > 0) g.TranslateTransform((float)(Math.Sin(anim * 60) * shake * 9), (float)(Math.Cos(anim * 47) * shake * 7));
            List<Box> sorted = new List<Box>(boxes);
            // Boxes are drawn in painter's order by X + Y. Boxes farther up the screen come first,
            // so nearer boxes overlap them.
            sorted.Sort((Box a, Box b) => (a.X + a.Y).CompareTo(b.X + b.Y));
            for (int i = 0; i < sorted.Count; i++) DrawBox(g, sorted[i]);

            // While charging, a ring and dot mark the point where releasing now would land. It
            // uses the same DistanceForPower mapping as DoJump.
            if (state == GameState.Charging && power > 0.02)
            {
                Box n = NextBox();
                if (n != null)
                {
                    double dist = DistanceForPower(power);
                    double tx = charX + (n.Axis == "x" ? dist : 0);
                    double ty = charY + (n.Axis == "y" ? dist : 0);
                    PointF p = Proj(tx, ty, 0);
                    using (Pen pen = new Pen(Data.Alpha(Color.White, 0.3 + 0.45 * power), (float)Math.Max(1.4, K * .016)))
                    {
                        g.DrawEllipse(pen, (float)(p.X - K * .26), (float)(p.Y - K * .13), (float)(K * .52), (float)(K * .26));
                    }
                    double rr = Math.Max(1.6, K * .022);
                    g.FillEllipse(Br(Data.Alpha(Color.White, 0.5 + 0.4 * power)), (float)(p.X - rr), (float)(p.Y - rr), (float)(rr * 2), (float)(rr * 2));
                }
            }

            for (int i = 0; i < trail.Count; i++)
            {
                var tr = trail[i];
                PointF p = Proj(tr.X, tr.Y, tr.Z);
                double life = Data.Clamp(tr.Life / tr.MaxLife, 0, 1) * 0.3;
                double w = K * .14;
                double hh = K * .26;
                // Each trail ghost is an ellipse centred 45% of the character height above its
                // recorded floor point.
                double cy = p.Y - K * Cfg.CharHeight * .45;
                g.FillEllipse(Br(Data.Alpha(Data.C("#dce6ff"), life)), (float)(p.X - w), (float)(cy - hh), (float)(w * 2), (float)(hh * 2));
            }

            double S = K * Cfg.CharHeight;
            if (state == GameState.Falling && fall != null)
            {
                DrawShadow(g, fall.X, fall.Ground, S, 0.9);
                // A falling body stays fully opaque for its first 0.35 s, then fades out over the
                // next 0.8 s.
                double a = Data.Clamp(1 - (fall.T - 0.35) / 0.8, 0, 1);
                DrawCharacter(g, fall.X, fall.Y, S, 0, fall.Rot, a);
            }
            else
            {
                PointF gp = Proj(charX, charY, 0);
                double upOff = 0;
                // While charging, the feet follow the squashed top face. The offset is Geom's Cy
                // minus the unsquashed projected centre, which is how far the top face has moved
                // down.
                if (state == GameState.Charging) { Box cb = CurBox(); if (cb != null) upOff = Geom(cb).Cy - Proj(cb.X, cb.Y, 0).Y; }
                double up = gp.Y + upOff;
                double topY = up - charAir * Kz;
                DrawShadow(g, gp.X, up, S, charAir);
                double squash = 0;
                if (state == GameState.Charging) squash = power;
                else if (state == GameState.Jumping && jump != null) squash = jump.Power * (1 - Data.Clamp(jump.T * 4, 0, 1));
                // On the title and while idle the character bobs by 2% of Kz.
                double idle = (state == GameState.Ready || state == GameState.Idle) ? Math.Sin(anim * 2.6) * Kz * 0.02 : 0;
                DrawCharacter(g, gp.X, topY + idle, S, squash, charSpin, 1);
            }

            DrawEffects(g);
            DrawTexts(g);

            g.Restore(save);

            if (flash > 0)
            {
                using (SolidBrush w = new SolidBrush(Color.FromArgb((int)(flash * 0.22 * 255), 255, 255, 255)))
                {
                    g.FillRectangle(w, 0, 0, (float)W + 1, (float)H + 1);
                }
            }

            // The score is hidden on the title and splash screens. The scene name and mute button
            // are always drawn.
            DrawTopBar(g, state != GameState.Ready && state != GameState.Splash);
            DrawPowerBar(g);
            DrawBanner(g);
            if (state == GameState.Ready) DrawReady(g);
            if (state == GameState.Over) DrawOver(g);
            if (state == GameState.Splash) DrawSplash(g);
            if (OverlayState == Overlay.Agreement) DrawAgreement(g);
            else if (OverlayState == Overlay.Sponsor) DrawSponsor(g);
            else if (OverlayState == Overlay.About) DrawAbout(g);
            else if (OverlayState == Overlay.Declined) { DrawDeclined(g, false); }
            else if (OverlayState == Overlay.ExitBlocked) { DrawDeclined(g, true); }
        }

        // ---------- 界面 ----------
        private void DrawTopBar(Graphics g, bool withScore)
        {
            double u = Ui;
            // The top offset and mute-button geometry are repeated in OnPress for hit testing, so
            // a change here must be copied there.
            double top = H * .045 + u * 6;
            FillText(g, "场景 · " + CurrentTheme().Name, F(11.5 * u, false), Color.FromArgb(153, 208, 220, 252), 16 * u, top + 10 * u, sfLeft, false);
            if (withScore)
            {
                // scorePop makes the score up to 22% larger right after points are gained. F's
                // rounding makes it grow in whole pixel steps.
                double pop = 1 + scorePop * 0.22;
                string sc = score.ToString();
                Font big = F(42 * u * pop, true);
                SizeF sz = g.MeasureString(sc, big);
                g.DrawString(sc, big, new SolidBrush(Color.FromArgb(130, 10, 14, 35)), (float)(W / 2 - sz.Width / 2 + 2), (float)(top + 2));
                g.DrawString(sc, big, Br(Color.White), (float)(W / 2 - sz.Width / 2), (float)top);
                FillText(g, "最高 " + Math.Max(best, score), F(12 * u, false), Color.FromArgb(184, 226, 233, 255), W / 2, top + 46 * u, sfCenter, false);
                if (combo > 1)
                    FillText(g, "连击 x" + combo + (combo >= 3 ? "  火力全开" : ""), F(14 * u, true), combo >= 4 ? Data.C("#ffd6f2") : Data.C("#ffe98a"), W / 2, top + 68 * u, sfCenter, false);
            }

            double r = 17 * u;
            double x = W - 16 * u - r;
            double y = top + r;
            g.FillEllipse(Br(Color.FromArgb(36, 255, 255, 255)), (float)(x - r), (float)(y - r), (float)(r * 2), (float)(r * 2));
            using (Pen pen = new Pen(Color.FromArgb(71, 255, 255, 255), 1f)) g.DrawEllipse(pen, (float)(x - r), (float)(y - r), (float)(r * 2), (float)(r * 2));
            double k = r * 0.5;
            PointF[] sp = {
                new PointF((float)(x - k * .85), (float)(y - k * .34)), new PointF((float)(x - k * .25), (float)(y - k * .34)),
                new PointF((float)(x + k * .35), (float)(y - k * .85)), new PointF((float)(x + k * .35), (float)(y + k * .85)),
                new PointF((float)(x - k * .25), (float)(y + k * .34)), new PointF((float)(x - k * .85), (float)(y + k * .34))
            };
            Polygon(g, Br(Color.FromArgb(235, 255, 255, 255)), sp);
            using (Pen pen = new Pen(Color.FromArgb(230, 255, 255, 255), (float)Math.Max(1.2, r * 0.09)))
            {
                // Muted shows a cross beside the speaker shape, unmuted shows two sound arcs.
                if (audio.Muted)
                {
                    g.DrawLine(pen, (float)(x + k * .55), (float)(y - k * .55), (float)(x + k * 1.25), (float)(y + k * .55));
                    g.DrawLine(pen, (float)(x + k * 1.25), (float)(y - k * .55), (float)(x + k * .55), (float)(y + k * .55));
                }
                else
                {
                    g.DrawArc(pen, (float)(x + k * .5 - k * .55), (float)(y - k * .55), (float)(k * 1.1), (float)(k * 1.1), -50, 100);
                    g.DrawArc(pen, (float)(x + k * .5 - k), (float)(y - k), (float)(k * 2), (float)(k * 2), -46, 92);
                }
            }
        }

        private void DrawPowerBar(Graphics g)
        {
            // The bar shows while charging, and also while power is above 0.001.
            if (state != GameState.Charging && power <= 0.001) return;
            double u = Ui;
            double bw = Math.Min(W * .56, 320 * u);
            double bh = 9 * u;
            double bx = (W - bw) / 2;
            double by = H - bh - 26 * u;
            using (GraphicsPath bg = new GraphicsPath())
            {
                Rounded(bg, bx, by, bw, bh, bh / 2);
                g.FillPath(Br(Color.FromArgb(41, 255, 255, 255)), bg);
            }
            // The fill is never narrower than the bar height, so its rounded ends stay round at
            // low power. The gradient spans the whole bar, so the colour at the fill's end shows
            // how full it is.
            double fw = Math.Max(bh, bw * power);
            using (GraphicsPath fg = new GraphicsPath())
            {
                Rounded(fg, bx, by, fw, bh, bh / 2);
                using (LinearGradientBrush lg = new LinearGradientBrush(new PointF((float)bx, 0), new PointF((float)(bx + bw), 0), Data.C("#7ee7ff"), Data.C("#ff7b8f")))
                {
                    ColorBlend cb = new ColorBlend(3);
                    cb.Colors = new[] { Data.C("#7ee7ff"), Data.C("#ffe37a"), Data.C("#ff7b8f") };
                    cb.Positions = new[] { 0, 0.5f, 1 };
                    lg.InterpolationColors = cb;
                    g.FillPath(lg, fg);
                }
            }
        }

        private void DrawBanner(Graphics g)
        {
            if (banner == null) return;
            double u = Ui;
            // The banner fades in over the first 16% of its life and out over the last 25%. At t =
            // 0.08, ain = 0.5, and the banner is still 9 u above its resting Y as it slides down.
            double t = 1 - banner.Life / banner.MaxLife;
            double ain = Data.Clamp(t / 0.16, 0, 1);
            double aout = Data.Clamp((1 - t) / 0.25, 0, 1);
            double a = Math.Min(ain, aout);
            if (a <= .01) return;
            double cy = H * .20 + (1 - ain) * -18 * u;
            Font tf = F(20 * u, true);
            SizeF ts = g.MeasureString(banner.Text, tf);
            // The pill's width follows the measured title, at least 60 u wide, plus 26 u of
            // padding on each side. Its height is larger when there is a subtitle.
            double w = Math.Max(ts.Width, 60 * u) + 52 * u;
            double hb = (banner.Sub != "" ? 76 : 54) * u;
            using (GraphicsPath bp = new GraphicsPath())
            {
                Rounded(bp, W / 2 - w / 2, cy - hb / 2, w, hb, hb / 2);
                using (LinearGradientBrush lg = new LinearGradientBrush(
                    new PointF(0, (float)(cy - hb / 2)), new PointF(0, (float)(cy + hb / 2)),
                    Color.FromArgb((int)(0.24 * a * 255), 255, 226, 162), Color.FromArgb((int)(0.18 * a * 255), 255, 160, 110)))
                {
                    g.FillPath(lg, bp);
                }
                using (Pen pen = new Pen(Color.FromArgb((int)(0.5 * a * 255), 255, 236, 192), 1.2f))
                {
                    g.DrawPath(pen, bp);
                }
            }
            FillText(g, banner.Text, tf, Color.FromArgb((int)(a * 255), 255, 247, 224), W / 2, cy - (banner.Sub != "" ? 10 * u : 0), sfCenter, false);
            if (banner.Sub != "")
                FillText(g, banner.Sub, F(11.5 * u, false), Color.FromArgb((int)(0.82 * a * 255), 255, 240, 214), W / 2, cy + 17 * u, sfCenter, false);
        }

        private void DrawReady(Graphics g)
        {
            double u = Ui;
            // The dimming gradient is lighter in the middle, so the scene stays visible behind the
            // title text.
            using (LinearGradientBrush dim = new LinearGradientBrush(
                new PointF(0, 0), new PointF(0, (float)H), Color.FromArgb(158, 12, 16, 38), Color.FromArgb(184, 12, 16, 38)))
            {
                ColorBlend cb = new ColorBlend(3);
                cb.Colors = new[] { Color.FromArgb(158, 12, 16, 38), Color.FromArgb(71, 12, 16, 38), Color.FromArgb(184, 12, 16, 38) };
                cb.Positions = new[] { 0, 0.55f, 1 };
                dim.InterpolationColors = cb;
                g.FillRectangle(dim, 0, 0, (float)W + 1, (float)H + 1);
            }
            double f = H * .12 + Math.Sin(anim * 2) * 4 * u;
            FillText(g, "蹦一蹦", F(54 * u, true), Data.C("#fffdf5"), W / 2, f, sfCenter, true);
            FillText(g, "按住蓄力 · 松手起跳", F(15.5 * u, false), Color.FromArgb(219, 235, 240, 255), W / 2, f + 44 * u, sfCenter, false);
            FillText(g, "落在方块正中心 = 完美加分", F(12.5 * u, false), Color.FromArgb(199, 214, 224, 252), W / 2, f + 70 * u, sfCenter, false);
            FillText(g, "井盖 +5　礼盒 +15　音乐盒 +30", F(12.5 * u, false), Color.FromArgb(204, 180, 236, 255), W / 2, f + 94 * u, sfCenter, false);
            // The start button records no hit rectangle. On the title screen, any press that
            // misses the mute button and the links reaches Press.
            DrawButton(g, W / 2, f + 146 * u + 29 * u, Math.Min(W * .62, 230 * u), 58 * u, "开始游戏");
            double bottom = H - 28 * u;
            double hint = bottom - 24 * u;
            FillText(g, "按住鼠标左键或空格键蓄力，松手起跳", F(12 * u, false), Color.FromArgb(184, 205, 215, 245), W / 2, hint - 26 * u, sfCenter, false);
            FillText(g, "F11 全屏　R 重开　M 静音", F(12 * u, false), Color.FromArgb(184, 205, 215, 245), W / 2, hint - 48 * u, sfCenter, false);
            FillText(g, "v1.1.0", F(11.5 * u, false), Color.FromArgb(153, 190, 202, 238), W / 2, hint, sfCenter, false);
            HasLinks = true;
            string[] labels = new[] { "用户协议", "免责协议", "关于" };
            string[] keys = new[] { "agreement", "disclaimer", "about" };
            Font lf = F(11.5 * u, false);
            double gap = 10 * u;
            double sumW = 0;
            double[] wsArr = new double[3];
            // The three links and two separators are measured first so the whole row can be
            // centred.
            for (int i = 0; i < 3; i++) { wsArr[i] = g.MeasureString(labels[i], lf).Width; sumW += wsArr[i]; }
            double sepW = g.MeasureString(" · ", lf).Width;
            sumW += sepW * 2;
            double lx = W / 2 - sumW / 2;
            for (int i = 0; i < 3; i++)
            {
                g.DrawString(labels[i], lf, Br(Color.FromArgb(191, 190, 205, 240)), (float)lx, (float)bottom, sfLeft);
                // Each link's hit rectangle adds 4 u of padding on each side and is 26 u tall,
                // centred on the text's baseline row.
                rLinks[i] = new RectangleF((float)(lx - 4 * u), (float)(bottom - 13 * u), (float)(wsArr[i] + 8 * u), (float)(26 * u));
                linkKeys[i] = keys[i];
                lx += wsArr[i];
                if (i < 2) { g.DrawString(" · ", lf, Br(Color.FromArgb(115, 190, 205, 240)), (float)lx, (float)bottom, sfLeft); lx += sepW; }
            }
        }

        // ---------- 协议 ----------
        private void AddPara(Graphics g, List<string> lines, List<double> heights, List<Font> fonts, List<Color> cols, string text, double px, bool bold, Color col, double spaceBefore, double width)
        {
            // The four lists stay in step: index i in each describes one layout row. A positive
            // spaceBefore adds a blank row that has only a height.
            if (spaceBefore > 0) { lines.Add(""); heights.Add(spaceBefore); fonts.Add(F(px * Ui, bold)); cols.Add(col); }
            Font f = F(px * Ui, bold);
            List<string> wrapped = Data.Wrap(g, text, f, width);
            // Each wrapped line gets a row height of 1.62 × the scaled font size.
            for (int i = 0; i < wrapped.Count; i++) { lines.Add(wrapped[i]); heights.Add(px * Ui * 1.62); fonts.Add(f); cols.Add(col); }
        }

        private void DrawButtonRect(Graphics g, RectangleF r, string label, bool enabled)
        {
            using (GraphicsPath p = new GraphicsPath())
            {
                Rounded(p, r.X, r.Y, r.Width, r.Height, r.Height / 2);
                // A disabled button gets a faint flat fill and dim label. An enabled one gets the
                // warm gradient. The label size is 38% of the button height.
                if (!enabled)
                    g.FillPath(Br(Color.FromArgb(33, 255, 255, 255)), p);
                else
                using (LinearGradientBrush lg = new LinearGradientBrush(
                    new PointF(0, r.Y), new PointF(0, r.Bottom), Data.C("#ffd98a"), Data.C("#ff9f6e")))
                {
                    g.FillPath(lg, p);
                }
            }
            FillText(g, label, F(r.Height * 0.38, true), enabled ? Data.C("#4a2a12") : Color.FromArgb(115, 255, 255, 255), r.X + r.Width / 2, r.Y + r.Height / 2, sfCenter, false);
        }

        private void DrawAgreement(Graphics g)
        {
            double u = Ui;
            g.FillRectangle(Br(Color.FromArgb(230, 6, 9, 22)), 0, 0, (float)W + 1, (float)H + 1);
            double w = Math.Min(W * .90, 430 * u);
            double h = Math.Min(H * .84, 620 * u);
            double x = (W - w) / 2, y = (H - h) / 2;
            using (GraphicsPath gp = new GraphicsPath())
            {
                Rounded(gp, x, y, w, h, 22 * u);
                g.FillPath(Br(Color.FromArgb(250, 26, 32, 62)), gp);
                using (Pen pen = new Pen(Color.FromArgb(36, 255, 255, 255), 1.2f)) g.DrawPath(pen, gp);
            }
            double pad = 18 * u;
            double th = 44 * u;
            FillText(g, "用户协议 · 免责协议", F(16.5 * u, true), Color.White, W / 2, y + th * 0.58, sfCenter, false);
            using (Pen pen = new Pen(Color.FromArgb(26, 255, 255, 255), 1))
                g.DrawLine(pen, (float)(x + pad), (float)(y + th), (float)(x + w - pad), (float)(y + th));
            double agrTop = y + th + 8 * u;
            double agrW = w - pad * 2 - 8 * u;
            // The text viewport leaves 146 u under the header for the checkbox, the buttons and
            // the margins.
            double textH = h - th - 132 * u - 14 * u;
            rAgText = new RectangleF((float)(x + pad), (float)agrTop, (float)(w - pad * 2), (float)textH);

            // The whole document is wrapped and measured again on every draw. This keeps
            // agMaxScroll and agDisclaimerOffset in line with the current view size and Ui.
            List<string> lines = new List<string>();
            List<double> hs = new List<double>();
            List<Font> fs = new List<Font>();
            List<Color> cs = new List<Color>();
            double agreementHeight = 0;

            AddPara(g, lines, hs, fs, cs, "蹦一蹦 用户协议", 16, true, Data.C("#ffe08a"), 0, agrW);
            AddPara(g, lines, hs, fs, cs, "版本 1.1.0　更新日期 2026-09-16", 11, false, Color.FromArgb(140, 196, 208, 240), 7 * u, agrW);
            for (int i = 0; i < AppInfo.UserAgreement.Length; i++)
                AddPara(g, lines, hs, fs, cs, (i + 1) + ". " + AppInfo.UserAgreement[i], 12.5, false, Color.FromArgb(235, 228, 234, 255), (i == 0 ? 13 : 8) * u, agrW);
            for (int i = 0; i < hs.Count; i++) agreementHeight += hs[i];
            // The offset is taken before the disclaimer's 21 u spacer, so jumping to it shows that
            // gap above the heading.
            agDisclaimerOffset = agreementHeight;
            AddPara(g, lines, hs, fs, cs, "免责协议", 16, true, Data.C("#ff9f9f"), 21 * u, agrW);
            for (int i = 0; i < AppInfo.Disclaimer.Length; i++)
                AddPara(g, lines, hs, fs, cs, (i + 1) + ". " + AppInfo.Disclaimer[i], 12.5, false, Color.FromArgb(235, 228, 234, 255), (i == 0 ? 13 : 8) * u, agrW);
            AddPara(g, lines, hs, fs, cs, "虚拟娱乐内容，请勿沉迷。本软件完全离线运行，不收集任何个人信息。", 11.5, false, Color.FromArgb(153, 196, 208, 240), 16 * u, agrW);

            double total = 0;
            for (int i = 0; i < hs.Count; i++) total += hs[i];
            // Content shorter than the viewport gives a max scroll of 0.
            agMaxScroll = Math.Max(0, total - textH);
            if (agJumpToDisclaimer)
            {
                agScroll = agDisclaimerOffset;
                agJumpToDisclaimer = false;
            }
            // The scroll is clamped again here because a resize may have shortened the content
            // since the last scroll.
            agScroll = Data.Clamp(agScroll, 0, agMaxScroll);
            GraphicsState sv = g.Save();
            g.SetClip(rAgText);
            double off = agrTop - agScroll;
            for (int i = 0; i < lines.Count; i++)
            {
                // Spacer rows and rows outside the viewport, with 4 px of slack, are skipped. Only
                // the clip region bounds the partly visible rows.
                if (lines[i] != "" && off + hs[i] > agrTop - 4 && off < agrTop + textH + 4)
                    FillText(g, lines[i], fs[i], cs[i], (x + pad), off + 2 * u + hs[i] / 2, sfLeft, false);
                off += hs[i];
            }
            g.Restore(sv);
            if (agMaxScroll > 1)
            {
                // The thumb's height is proportional to the visible share, with a minimum of 26 u.
                // A 400 u viewport over 1000 u of text gives a 160 u thumb.
                double barH = Math.Max(26 * u, textH * (textH / total));
                double barY = agrTop + (textH - barH) * (agScroll / agMaxScroll);
                using (GraphicsPath sb = new GraphicsPath())
                {
                    Rounded(sb, x + pad + agrW + 4 * u, barY, 3.5 * u, barH, 2 * u);
                    g.FillPath(Br(Color.FromArgb(71, 255, 255, 255)), sb);
                }
            }

            // Before agreement the panel shows the checkbox, an agree button that is enabled only
            // when checked, and a decline link. After agreement it shows only a close button. The
            // hidden controls' rectangles are set to Empty.
            if (!agreed)
            {
                double csz = 16 * u;
                double checkY = y + h - 132 * u + 10 * u;
                // The checkbox hit area spans the whole row, including the label, not just the
                // small box.
                rAgCheck = new RectangleF((float)(x + pad - 6 * u), (float)(checkY - 8 * u), (float)(w - pad * 2 + 12 * u), (float)(csz + 16 * u));
                using (GraphicsPath cbx = new GraphicsPath())
                {
                    Rounded(cbx, x + pad, checkY, csz, csz, 5 * u);
                    using (Pen pen = new Pen(agChecked ? Data.C("#9be29b") : Color.FromArgb(128, 255, 255, 255), (float)(1.6 * u)))
                        g.DrawPath(pen, cbx);
                }
                if (agChecked)
                    using (Pen pen = new Pen(Data.C("#9be29b"), (float)(2 * u)))
                    {
                        pen.StartCap = LineCap.Round;
                        pen.EndCap = LineCap.Round;
                        g.DrawLines(pen, new[] { new PointF((float)(x + pad + csz * 0.22), (float)(checkY + csz * 0.52)), new PointF((float)(x + pad + csz * 0.44), (float)(checkY + csz * 0.76)), new PointF((float)(x + pad + csz * 0.8), (float)(checkY + csz * 0.26)) });
                    }
                FillText(g, "我已阅读并同意《用户协议》和《免责协议》", F(12.5 * u, false), Color.FromArgb(230, 228, 234, 255), x + pad + csz + 9 * u, checkY + csz / 2, sfLeft, false);
                double agree = 44 * u;
                rAgAgree = new RectangleF((float)(x + pad), (float)(y + h - agree - 30 * u), (float)(w - pad * 2), (float)agree);
                DrawButtonRect(g, rAgAgree, "同意并进入", agChecked);
                rAgDecline = new RectangleF((float)(x + pad), (float)(rAgAgree.Bottom + 4 * u), (float)(w - pad * 2), (float)(24 * u));
                FillText(g, "不同意并退出", F(12 * u, false), Color.FromArgb(158, 200, 210, 240), W / 2, rAgDecline.Y + 12 * u, sfCenter, false);
                rAgClose = RectangleF.Empty;
            }
            else
            {
                rAgCheck = RectangleF.Empty;
                rAgDecline = RectangleF.Empty;
                rAgAgree = RectangleF.Empty;
                rAgClose = new RectangleF((float)(x + pad), (float)(y + h - th - 22 * u), (float)(w - pad * 2), (float)th);
                DrawButtonRect(g, rAgClose, "关闭", true);
            }
        }



        private void DrawButton(Graphics g, double cx, double cy, double w, double h, string label)
        {
            double u = Ui;
            // The button pulses by ±1.8% around its centre. Drawing happens in a local frame at
            // (cx, cy), and the saved state is restored at the end.
            double pulse = 1 + Math.Sin(anim * 3) * 0.018;
            GraphicsState s = g.Save();
            g.TranslateTransform((float)cx, (float)cy);
            g.ScaleTransform((float)pulse, (float)pulse);
            using (GraphicsPath gp = new GraphicsPath())
            {
                Rounded(gp, -w / 2, -h / 2, w, h, h / 2);
                using (LinearGradientBrush lg = new LinearGradientBrush(
                    new PointF(0, (float)(-h / 2)), new PointF(0, (float)(h / 2)), Data.C("#ffd98a"), Data.C("#ff9f6e")))
                {
                    g.FillPath(lg, gp);
                }
            }
            FillText(g, label, F(h * 0.36, true), Data.C("#4a2a12"), 0, 0, sfCenter, false);
            g.Restore(s);
        }

        private void DrawOver(Graphics g)
        {
            double u = Ui;
            g.FillRectangle(Br(Color.FromArgb(184, 9, 12, 30)), 0, 0, (float)W + 1, (float)H + 1);
            double w = Math.Min(W * .82, 360 * u);
            double hh = 238 * u;
            double x = (W - w) / 2;
            // The card sits at 34% of the height, but moves up to leave 150 u below it for the
            // retry button. For H = 600 and u = 1 it stays at 204, since the limit is max(24,
            // 212).
            double y = Data.Clamp(H * .34, 24 * u, Math.Max(24 * u, H - hh - 150 * u));
            using (GraphicsPath gp = new GraphicsPath())
            {
                Rounded(gp, x, y, w, hh, 24 * u);
                g.FillPath(Br(Color.FromArgb(240, 30, 36, 72)), gp);
                using (Pen pen = new Pen(Color.FromArgb(33, 255, 255, 255), 1.2f)) g.DrawPath(pen, gp);
            }
            FillText(g, "本次得分", F(14 * u, false), Color.FromArgb(184, 210, 220, 250), W / 2, y + 38 * u, sfCenter, false);
            FillText(g, score.ToString(), F(58 * u, true), Color.White, W / 2, y + 96 * u, sfCenter, false);
            if (newRecord)
                FillText(g, "★ 新纪录 ★", F(14 * u, true), Data.C("#ffe08a"), W / 2, y + 142 * u, sfCenter, false);
            else
                FillText(g, "最高分 " + best, F(13.5 * u, false), Color.FromArgb(199, 214, 223, 250), W / 2, y + 142 * u, sfCenter, false);
            FillText(g, "最长连击 x" + maxCombo, F(12.5 * u, false), Color.FromArgb(153, 200, 210, 240), W / 2, y + 176 * u, sfCenter, false);
            // Like the start button, the retry button records no hit rectangle. The restart comes
            // from Press once overT passes 0.45.
            DrawButton(g, W / 2, y + hh + 26 * u + 29 * u, Math.Min(W * .62, 230 * u), 58 * u, "再来一次");
        }

        // ===================================================================
        // 输入
        // ===================================================================
        public bool OnPress(PointF p)
        {
            // Overlays are checked first in a fixed order. Each one handles every press, even
            // those that hit nothing, so the game below never sees them. The method always returns
            // true.
            if (OverlayState == Overlay.Agreement)
            {
                // The checkbox is tested before the other controls. Hidden controls have Empty
                // rectangles and so never match.
                if (Hit(rAgCheck, p)) { agChecked = !agChecked; return true; }
                if (Hit(rAgClose, p)) { OverlayState = Overlay.None; return true; }
                // The agree button takes the press even when the box is unchecked, but acts only
                // when it is checked.
                if (Hit(rAgAgree, p)) { if (agChecked) AgreeAll(); return true; }
                if (Hit(rAgDecline, p)) { OverlayState = Overlay.Declined; return true; }
                // A press inside the text starts a drag. Presses on the controls above return
                // before reaching this line.
                if (Hit(rAgText, p)) dragFrom = new PointF(p.X, (float)(p.Y + agScroll));
                return true;
            }
            if (OverlayState == Overlay.About)
            {
                if (Hit(rAboutUA, p)) { OverlayState = Overlay.Agreement; agScroll = 0; return true; }
                // A press outside the About card also closes it.
                if (Hit(rAboutClose, p) || !Hit(rAboutCard, p)) { OverlayState = Overlay.None; return true; }
                return true;
            }
            if (OverlayState == Overlay.Sponsor)
            {
                // The sponsor page closes only through its button or a point above the view's top
                // edge.
                if (Hit(rSpClose, p) || p.Y < 0) OverlayState = Overlay.None;
                return true;
            }
            if (OverlayState == Overlay.Declined || OverlayState == Overlay.ExitBlocked)
            {
                if (Hit(rDecBack, p)) { OverlayState = Overlay.Agreement; agScroll = 0; return true; }
                // The exit button first moves from Declined to ExitBlocked. On ExitBlocked the
                // same button reads "back" and closes the overlay.
                if (Hit(rDecExit, p)) { OverlayState = OverlayState == Overlay.Declined ? Overlay.ExitBlocked : Overlay.None; return true; }
                return true;
            }
            if (state == GameState.Splash)
            {
                if (Hit(rSponsorButton, p)) { OverlayState = Overlay.Sponsor; return true; }
                if (Hit(rNoSponsorButton, p)) { LeaveSplash(); return true; }
                // Any press skips the splash once more than 1 s has passed. Before that, only the
                // skip button or the secondary button leaves.
                if (Hit(rSkip, p) || splashT > 1) LeaveSplash();
                return true;
            }
            double u = Ui;
            double top = H * .045 + u * 6;
            double r = 17 * u;
            double x = W - 16 * u - r;
            double y = top + r;
            double dx = p.X - x, dy = p.Y - y;
            // The mute hit area is a circle 1.5 times the drawn radius, so a near miss still
            // toggles.
            if (dx * dx + dy * dy <= (r * 1.5) * (r * 1.5))
            {
                ToggleMute();
                return true;
            }
            if (state == GameState.Ready)
            {
                for (int i = 0; i < 3; i++)
                {
                    if (Hit(rLinks[i], p))
                    {
                        if (linkKeys[i] == "about") OverlayState = Overlay.About;
                        else { OverlayState = Overlay.Agreement; agScroll = 0; if (linkKeys[i] == "disclaimer") JumpToDisclaimer(); }
                        return true;
                    }
                }
            }
            Press();
            return true;
        }
        public void OnDrag(PointF p)
        {
            if (dragFrom == null) return;
            if (OverlayState == Overlay.Agreement)
            {
                PointF start = dragFrom.Value;
                // The scroll follows the pointer directly: a press at Y = 300 with scroll 50
                // stores 350, and dragging to Y = 250 sets the scroll to 100.
                double d = start.Y - p.Y;
                agScroll = Data.Clamp(d, 0, agMaxScroll);
            }
        }
        public void OnRelease()
        {
            // Release is called on every pointer release. It does nothing unless a charge is in
            // progress.
            dragFrom = null;
            Release();
        }
        public void ScrollAgreement(double delta)
        {
            // Wheel or key scrolling applies only while the agreement is open, and it is clamped
            // to the last measured range.
            if (OverlayState == Overlay.Agreement)
                agScroll = Data.Clamp(agScroll + delta, 0, agMaxScroll);
        }
        private void DrawAbout(Graphics g)
        {
            double u = Ui;
            g.FillRectangle(Br(Color.FromArgb(219, 6, 9, 22)), 0, 0, (float)W + 1, (float)H + 1);
            double w = Math.Min(W * .88, 400 * u);
            double h = Math.Min(H * .70, 500 * u);
            double x = (W - w) / 2, y = (H - h) / 2;
            // The card bounds are saved so OnPress can close the panel on a press outside it.
            rAboutCard = new RectangleF((float)x, (float)y, (float)w, (float)h);
            using (GraphicsPath gp = new GraphicsPath())
            {
                Rounded(gp, x, y, w, h, 22 * u);
                g.FillPath(Br(Color.FromArgb(250, 26, 32, 62)), gp);
                using (Pen pen = new Pen(Color.FromArgb(36, 255, 255, 255), 1.2f)) g.DrawPath(pen, gp);
            }
            double pad = 20 * u;
            FillText(g, "蹦一蹦", F(20 * u, true), Data.C("#fffdf5"), W / 2, y + 38 * u, sfCenter, false);
            FillText(g, "版本 v1.1.0　构建日期 2026-09-16", F(12 * u, false), Color.FromArgb(179, 200, 210, 240), W / 2, y + 64 * u, sfCenter, false);
            using (Pen pen = new Pen(Color.FromArgb(26, 255, 255, 255), 1f))
                g.DrawLine(pen, (float)(x + pad), (float)(y + 84 * u), (float)(x + w - pad), (float)(y + 84 * u));
            string[][] rows = new[] {
                new[] { "制作人", "制作人" },
                new[] { "开屏赞助", AppInfo.SponsorName },
                new[] { "赞助说明", AppInfo.SponsorSlogan },
                new[] { "运行方式", "纯原生程序，完全离线，不收集任何信息" }
            };
            double ry = y + 106 * u;
            for (int i = 0; i < rows.Length; i++)
            {
                FillText(g, rows[i][0], F(12 * u, false), Color.FromArgb(153, 196, 208, 240), x + pad, ry + 9 * u, sfLeft, false);
                // The value column is right-aligned against the card's inner edge.
                FillText(g, rows[i][1], F(12.5 * u, false), Color.FromArgb(242, 236, 240, 255), x + w - pad, ry + 9 * u, new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center }, false);
                ry += 30 * u;
                using (Pen pen = new Pen(Color.FromArgb(15, 255, 255, 255), 1f))
                    g.DrawLine(pen, (float)(x + pad), (float)(ry - 8 * u), (float)(x + w - pad), (float)(ry - 8 * u));
            }
            List<string> lines = Data.Wrap(g, "虚拟娱乐内容，请勿沉迷。本软件完全离线运行，不收集任何个人信息。", F(11 * u, false), w - pad * 2);
            double fy = y + h - 96 * u;
            // The footer note shows at most its first three wrapped lines.
            for (int i = 0; i < lines.Count && i < 3; i++)
                FillText(g, lines[i], F(11 * u, false), Color.FromArgb(140, 196, 208, 240), W / 2, fy + i * 16 * u, sfCenter, false);
            double btnH = 42 * u;
            double gap = 10 * u;
            // The two bottom buttons split the inner width evenly, with a 10 u gap between them.
            double btnW = (w - pad * 2 - gap) / 2;
            rAboutUA = new RectangleF((float)(x + pad), (float)(y + h - btnH - 16 * u), (float)btnW, (float)btnH);
            rAboutClose = new RectangleF((float)(x + pad + btnW + gap), (float)rAboutUA.Y, (float)btnW, (float)btnH);
            DrawButtonRect(g, rAboutUA, "用户协议", true);
            DrawButtonRect(g, rAboutClose, "关闭", true);
        }
        private void DrawSplash(Graphics g)
        {
            double u = Ui;
            using (LinearGradientBrush bg = new LinearGradientBrush(
                new PointF(0, 0), new PointF((float)(W * 0.4), (float)H), Data.C("#0d1130"), Data.C("#0a0e24")))
            {
                ColorBlend cb = new ColorBlend(3);
                cb.Colors = new[] { Data.C("#0d1130"), Data.C("#1b2450"), Data.C("#0a0e24") };
                cb.Positions = new[] { 0, 0.55f, 1f };
                bg.InterpolationColors = cb;
                g.FillRectangle(bg, 0, 0, (float)W + 1, (float)H + 1);
            }
            double aR = Math.Max(W, H) * 0.75;
            using (GraphicsPath gp = new GraphicsPath())
            {
                gp.AddEllipse((float)(W / 2 - aR), (float)(H * 0.34 - aR), (float)(aR * 2), (float)(aR * 2));
                using (PathGradientBrush pgb = new PathGradientBrush(gp))
                {
                    pgb.CenterColor = Color.FromArgb(56, 120, 160, 255);
                    pgb.SurroundColors = new[] { Color.FromArgb(0, 120, 160, 255) };
                    g.FillPath(pgb, gp);
                }
            }
            // The splash layout is built from the bottom up: footer, secondary button, sponsor
            // button, sponsor card, title, and logo. For H = 600 and u = 1 this gives barY 480,
            // cardY 324, titleY 280 and logoY 130.
            double footerY = H - 24 * u;
            double slogY = footerY - 34 * u;
            double barY = slogY - 62 * u;
            double btnH = 52 * u;
            double btn2H = 46 * u;
            double cardW = Math.Min(W * .84, 350 * u);
            double cardH = 104 * u;
            double cardY = barY - btnH / 2 - 26 * u - cardH;
            double cardX = (W - cardW) / 2;
            double titleY = cardY - 44 * u;
            double logoY = titleY - 150 * u;
            double cx = W / 2;
            double box = Math.Min(W * 0.17, 84 * u);
            double rb = box * 0.5, rc = box * 0.6;
            // The logo box and character are left out when there is not enough height above the
            // title. Text and buttons still draw.
            if (logoY > 96 * u)
            {
                PointF[] L = {
                    new PointF((float)(cx - box), (float)(logoY)), new PointF((float)(cx), (float)(logoY + rb)),
                    new PointF((float)(cx), (float)(logoY + rb + rc)), new PointF((float)(cx - box), (float)(logoY + rc))
                };
                PointF[] R = {
                    new PointF((float)(cx + box), (float)(logoY)), new PointF((float)(cx), (float)(logoY + rb)),
                    new PointF((float)(cx), (float)(logoY + rb + rc)), new PointF((float)(cx + box), (float)(logoY + rc))
                };
                Polygon(g, Br(Data.C("#c86a28")), L);
                Polygon(g, Br(Data.C("#e79a52")), R);
                PointF[] Top = {
                    new PointF((float)(cx), (float)(logoY - rb)), new PointF((float)(cx + box), (float)(logoY)),
                    new PointF((float)(cx), (float)(logoY + rb)), new PointF((float)(cx - box), (float)(logoY))
                };
                Polygon(g, Br(Data.C("#ffd98a")), Top);
                DrawCharacter(g, cx, logoY, box * Cfg.CharHeight, 0, 0, 1);
            }
            FillText(g, "蹦一蹦", F(46 * u, true), Data.C("#fffdf5"), W / 2, titleY, sfCenter, true);
            using (GraphicsPath cp = new GraphicsPath())
            {
                Rounded(cp, cardX, cardY, cardW, cardH, 18 * u);
                g.FillPath(Br(Color.FromArgb(26, 255, 255, 255)), cp);
                using (Pen pen = new Pen(Color.FromArgb(61, 255, 255, 255), 1.1f))
                    g.DrawPath(pen, cp);
            }
            FillText(g, AppInfo.SponsorLabel, F(11.5 * u, false), Color.FromArgb(179, 190, 205, 240), W / 2, cardY + 22 * u, sfCenter, false);
            FillText(g, AppInfo.SponsorName, F(20 * u, true), Data.C("#ffe6a6"), W / 2, cardY + 52 * u, sfCenter, false);
            List<string> descLines = Data.Wrap(g, AppInfo.SponsorSlogan, F(11.5 * u, false), cardW - 28 * u);
            // Only the first wrapped line of the slogan fits on the card.
            FillText(g, descLines.Count > 0 ? descLines[0] : "", F(11.5 * u, false), Color.FromArgb(184, 210, 220, 250), W / 2, cardY + 78 * u, sfCenter, false);
            double fullW = Math.Min(W * .72, 300 * u);
            rSponsorButton = new RectangleF((float)((W - fullW) / 2), (float)(barY - btnH / 2), (float)fullW, (float)btnH);
            DrawButtonRect(g, rSponsorButton, AppInfo.SponsorButton, true);
            rNoSponsorButton = new RectangleF((float)((W - fullW) / 2), (float)(slogY - btn2H / 2), (float)fullW, (float)btn2H);
            using (GraphicsPath b2 = new GraphicsPath())
            {
                Rounded(b2, rNoSponsorButton.X, rNoSponsorButton.Y, rNoSponsorButton.Width, rNoSponsorButton.Height, btn2H / 2);
                g.FillPath(Br(Color.FromArgb(26, 255, 255, 255)), b2);
                using (Pen pen = new Pen(Color.FromArgb(51, 255, 255, 255), 1f)) g.DrawPath(pen, b2);
            }
            FillText(g, AppInfo.NoSponsorButton, F(btn2H * 0.36, true), Color.FromArgb(217, 232, 238, 255), W / 2, rNoSponsorButton.Y + btn2H / 2, sfCenter, false);
            FillText(g, "制作人   ·   v1.1.0", F(12 * u, false), Color.FromArgb(199, 215, 224, 250), W / 2, footerY, sfCenter, false);
            double skipW = 82 * u;
            double skipH = 32 * u;
            rSkip = new RectangleF((float)(W - skipW - 16 * u), (float)(16 * u), (float)skipW, (float)skipH);
            using (GraphicsPath sp = new GraphicsPath())
            {
                Rounded(sp, rSkip.X, rSkip.Y, rSkip.Width, rSkip.Height, skipH / 2);
                g.FillPath(Br(Color.FromArgb(31, 255, 255, 255)), sp);
                using (Pen pen = new Pen(Color.FromArgb(56, 255, 255, 255), 1f)) g.DrawPath(pen, sp);
            }
            // The countdown is rounded up to whole seconds. It appears on the skip label only once
            // the agreement is already accepted.
            int remain = (int)Math.Max(0, Math.Ceiling(AppInfo.SponsorDuration - splashT));
            FillText(g, agreed ? "跳过 " + remain : "跳过", F(12.5 * u, false), Color.FromArgb(217, 255, 255, 255), rSkip.X + rSkip.Width / 2, rSkip.Y + rSkip.Height / 2, sfCenter, false);
        }
        private void DrawSponsor(Graphics g)
        {
            double u = Ui;
            g.FillRectangle(Br(Color.FromArgb(235, 6, 9, 22)), 0, 0, (float)W + 1, (float)H + 1);
            double w = Math.Min(W * .86, 380 * u);
            double h = Math.Min(H * .8, 580 * u);
            double x = (W - w) / 2, y = (H - h) / 2;
            using (GraphicsPath gp = new GraphicsPath())
            {
                Rounded(gp, x, y, w, h, 22 * u);
                g.FillPath(Br(Color.FromArgb(250, 26, 32, 62)), gp);
                using (Pen pen = new Pen(Color.FromArgb(36, 255, 255, 255), 1.2f)) g.DrawPath(pen, gp);
            }
            double pad = 22 * u;
            FillText(g, "赞助作者", F(20 * u, true), Data.C("#fffdf5"), W / 2, y + 34 * u, sfCenter, false);
            FillText(g, AppInfo.SponsorPageTip, F(12 * u, false), Color.FromArgb(184, 210, 220, 250), W / 2, y + 60 * u, sfCenter, false);
            double btnH = 46 * u;
            double noteH = 44 * u;
            // The image area is what is left of the card height after the header, the close
            // button, the note and the margins.
            double maxQ = h - 90 * u - btnH - 24 * u - noteH;
            double qSize = Math.Min(w - pad * 2 - 40 * u, maxQ);
            // If the space is smaller than 100 u, the size falls back to the available height, but
            // never below 80 u.
            if (qSize < 100 * u) qSize = Math.Max(80 * u, maxQ);
            double qx = W / 2 - qSize / 2;
            double qy = y + 82 * u;
            using (GraphicsPath gp = new GraphicsPath())
            {
                Rounded(gp, qx - 8 * u, qy - 8 * u, qSize + 16 * u, qSize + 16 * u, 14 * u);
                g.FillPath(Br(Color.White), gp);
            }
            if (AppInfo.SponsorLogo != null)
            {
                // The image is scaled to fit the square without changing its aspect ratio, and
                // centred in it.
                double sc = Math.Min(qSize / AppInfo.SponsorLogo.Width, qSize / AppInfo.SponsorLogo.Height);
                double qw = AppInfo.SponsorLogo.Width * sc, qhh = AppInfo.SponsorLogo.Height * sc;
                g.DrawImage(AppInfo.SponsorLogo, (float)(W / 2 - qw / 2), (float)(qy + (qSize - qhh) / 2), (float)qw, (float)qhh);
            }
            double noteY = qy + qSize + 30 * u;
            List<string> noteLines = Data.Wrap(g, AppInfo.SponsorPageNote, F(11.5 * u, false), w - pad * 2);
            // The note is limited to two wrapped lines.
            for (int i = 0; i < noteLines.Count && i < 2; i++)
                FillText(g, noteLines[i], F(11.5 * u, false), Color.FromArgb(153, 200, 210, 240), W / 2, noteY + i * 18 * u, sfCenter, false);
            rSpClose = new RectangleF((float)(x + pad), (float)(y + h - btnH - 18 * u), (float)(w - pad * 2), (float)btnH);
            using (GraphicsPath gp = new GraphicsPath())
            {
                Rounded(gp, rSpClose.X, rSpClose.Y, rSpClose.Width, rSpClose.Height, btnH / 2);
                g.FillPath(Br(Color.FromArgb(26, 255, 255, 255)), gp);
                using (Pen pen = new Pen(Color.FromArgb(56, 255, 255, 255), 1f)) g.DrawPath(pen, gp);
            }
            FillText(g, "返回游戏", F(btnH * 0.36, true), Color.FromArgb(224, 236, 242, 255), W / 2, rSpClose.Y + btnH / 2, sfCenter, false);
        }
        private void DrawDeclined(Graphics g, bool blocked)
        {
            double u = Ui;
            g.FillRectangle(Br(Color.FromArgb(245, 6, 9, 22)), 0, 0, (float)W + 1, (float)H + 1);
            // The same screen serves two steps. The first explains that agreement is required. The
            // blocked step tells the user to close the window themselves, and its second button
            // goes back instead of exiting.
            FillText(g, blocked ? "请手动关闭本软件" : "需要同意后才能使用", F(16 * u, true), Color.White, W / 2, H * .42, sfCenter, false);
            if (blocked)
            {
                FillText(g, "关闭窗口或按 Alt+F4 即可退出", F(12.5 * u, false), Color.FromArgb(191, 210, 220, 250), W / 2, H * .42 + 30 * u, sfCenter, false);
                FillText(g, "也可以返回重新查看协议", F(12.5 * u, false), Color.FromArgb(191, 210, 220, 250), W / 2, H * .42 + 52 * u, sfCenter, false);
            }
            else
            {
                FillText(g, "你可以重新查看《用户协议》和《免责协议》", F(12.5 * u, false), Color.FromArgb(191, 210, 220, 250), W / 2, H * .42 + 30 * u, sfCenter, false);
                FillText(g, "或退出本软件", F(12.5 * u, false), Color.FromArgb(191, 210, 220, 250), W / 2, H * .42 + 52 * u, sfCenter, false);
            }
            double btnH = 46 * u;
            double w = Math.Min(W * .60, 240 * u);
            double x = (W - w) / 2;
            rDecBack = new RectangleF((float)x, (float)(H * .56), (float)w, (float)btnH);
            DrawButtonRect(g, rDecBack, "重新查看协议", true);
            rDecExit = new RectangleF((float)x, (float)(rDecBack.Bottom + 12 * u), (float)w, (float)btnH);
            using (GraphicsPath gp = new GraphicsPath())
            {
                Rounded(gp, rDecExit.X, rDecExit.Y, rDecExit.Width, rDecExit.Height, btnH / 2);
                g.FillPath(Br(Color.FromArgb(26, 255, 255, 255)), gp);
            }
            FillText(g, blocked ? "返回" : "退出软件", F(btnH * 0.36, true), Color.FromArgb(204, 255, 255, 255), W / 2, rDecExit.Y + btnH / 2, sfCenter, false);
        }

        // ---------- 内部类型 ----------
        internal sealed class ThemeInfo
        {
            public string Name;
            /// <summary>
            /// Bg holds the four gradient stops that DrawBackground uses. Glow tints the radial
            /// light behind the play area.
            /// </summary>
            public Color[] Bg = new Color[4];
            public Color Glow;
            public int[] Hues;
            public double Sat;
            public double Light;
            /// <summary>
            /// Index is the unwrapped theme step and can be larger than the number of themes. Users
            /// of it wrap it themselves.
            /// </summary>
            public int Index;
        }

        internal static class Settings
        {
            /// <summary>
            /// Settings live in a folder under the per-user application data directory.
            /// </summary>
            private static readonly string FilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BengYiBeng", "settings.txt");

            /// <summary>
            /// TryGet returns the text after the first '=' on the first line whose key matches
            /// exactly, so the value may itself contain '='. Lines with no '=' or an empty key are
            /// skipped. A missing file or any read error returns false.
            /// </summary>
            public static bool TryGet(string key, out string value)
            {
                value = null;
                try
                {
                    if (!File.Exists(FilePath)) return false;
                    string[] lines = File.ReadAllLines(FilePath, Encoding.UTF8);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        int eq = lines[i].IndexOf('=');
                        if (eq <= 0) continue;
                        if (lines[i].Substring(0, eq) == key) { value = lines[i].Substring(eq + 1); return true; }
                    }
                }
                catch (Exception) { }
                return false;
            }

            /// <summary>
            /// Set rewrites the whole file: it replaces the first line with a matching key or
            /// appends a new one, and creates the folder first. Any exception is swallowed, so a
            /// failed save leaves the value only in memory.
            /// </summary>
            public static void Set(string key, string value)
            {
                try
                {
                    List<string> arr = new List<string>();
                    if (File.Exists(FilePath)) arr.AddRange(File.ReadAllLines(FilePath, Encoding.UTF8));
                    bool found = false;
                    for (int i = 0; i < arr.Count; i++)
                    {
                        int eq = arr[i].IndexOf('=');
                        if (eq > 0 && arr[i].Substring(0, eq) == key)
                        {
                            arr[i] = key + "=" + value;
                            found = true;
                            break;
                        }
                    }
                    if (!found) arr.Add(key + "=" + value);
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.WriteAllLines(FilePath, arr.ToArray(), Encoding.UTF8);
                }
                catch (Exception) { }
            }
        }

        internal sealed class BoxGeo
        {
            /// <summary>
            /// Cx and Cy give the screen centre of the top face, Hw and Hh its half-width and
            /// half-height, and ColH the column's pixel height. All are computed by Geom.
            /// </summary>
            public double Cx, Cy, Hw, Hh, ColH;
        }

        // ---------- 测试辅助 ----------
        public void TestSetNextKind(string k) { forcedKind = k; }
        /// <summary>
        /// Setting themeScore too makes the theme jump to the new score without easing.
        /// </summary>
        public void TestSetScore(int v) { score = v; themeScore = v; }
        /// <summary>
        /// TestKinds lists the kinds of the boxes still held in the window, oldest first, joined by
        /// commas. Trimmed boxes are not included.
        /// </summary>
        public string TestKinds()
        {
            var sb = new StringBuilder();
            for (int i = 0; i < boxes.Count; i++)
            {
                if (i > 0) sb.Append(",");
                sb.Append(boxes[i].Kind);
            }
            return sb.ToString();
        }
        public string ThemeName() { return CurrentTheme().Name; }
    }
}
