/*
 * Drives the game end to end, through a GameForm or a bare 480 by 900 Game, and checks states,
 * overlays, scores, the settings file and the MIDI log. Every test begins with T.Fresh().
 * Persistence is checked by building a second Game after the first has acted and reading what it
 * sees: the accepted agreement, the best score and the mute switch all carry over, while declining
 * leaves no settings file. Sound is checked through MIDI log lines, whose status bytes carry the
 * channel numbers used in Audio.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BengYiBeng.Tests
{
    // One test for each job of shared/JOBS.md, through GameForm and Game as Program starts them.
    public class JobTests
    {
        /// <summary>
        /// Space is ignored on a fresh splash but accepted after T.Run(g, 1.05), so the splash
        /// keeps a short minimum showing time. The skip button and the no-sponsor button each leave
        /// at once. An untouched splash must leave on its own within the sponsor duration window
        /// checked at the end.
        /// </summary>
        [Fact]
        public void Start_ShowsSplashThatLeavesBySkipSecondButtonLatePressOrTime()
        {
            T.Fresh();
            using (GameForm f = new GameForm())
            {
                // The title carries the same 1.1.0 that accepting the agreement writes to settings
                // as agreed=1.1.0.
                Assert.Equal("蹦一蹦  v1.1.0", f.Text);
                Game g = T.GameOf(f);
                Assert.Equal(GameState.Splash, g.State);
                // Pressed immediately, Space must not leave the splash.
                T.Key(f, Keys.Space);
                Assert.Equal(GameState.Splash, g.State);
                T.Run(g, 1.05);
                T.Key(f, Keys.Space);
                Assert.Equal(GameState.Ready, g.State);
            }
            // Each of these buttons must reach Ready at once, with no waiting.
            foreach (string button in new[] { "rSkip", "rNoSponsorButton" })
            {
                Game g = new Game(480, 900);
                T.Click(g, button);
                Assert.Equal(GameState.Ready, g.State);
            }
            Game timed = new Game(480, 900);
            Stopwatch sw = Stopwatch.StartNew();
            // The bound SponsorDuration + 2 only limits the wait; the InRange below is the real
            // timing check, which with 5 seconds requires an exit between 4.9 and 6 seconds.
            Assert.True(T.Until(timed, () => timed.State != GameState.Splash, AppInfo.SponsorDuration + 2));
            Assert.InRange(sw.Elapsed.TotalSeconds, AppInfo.SponsorDuration - 0.1, AppInfo.SponsorDuration + 1);
        }

        /// <summary>
        /// Opening the sponsor page from the splash must hold the splash countdown: SplashT reads 0
        /// after 0.2 seconds with the page open. Closing the page returns to the splash, which is
        /// still waiting, and Space closes the page instead of leaving the splash.
        /// </summary>
        [Fact]
        public void SponsorPage_OpensFromSplashAndClosesByButtonOrKey()
        {
            T.Fresh();
            using (GameForm f = new GameForm())
            {
                Game g = T.GameOf(f);
                T.Click(g, "rSponsorButton");
                Assert.Equal(Overlay.Sponsor, g.OverlayState);
                T.Run(g, 0.2);
                Assert.Equal(0, g.SplashT);
                T.Click(g, "rSpClose");
                Assert.Equal(Overlay.None, g.OverlayState);
                Assert.Equal(GameState.Splash, g.State);
                T.Click(g, "rSponsorButton");
                T.Key(f, Keys.Space);
                Assert.Equal(Overlay.None, g.OverlayState);
            }
        }

        /// <summary>
        /// Leaving the splash with nothing accepted opens the agreement. After a draw its text must
        /// overflow by more than 40, so a 40-unit upward drag scrolls exactly 40, equal when both
        /// are rounded to one decimal. Agree does nothing until the check box is ticked; after
        /// that, the overlay closes, agreed=1.1.0 is saved, and a new Game no longer asks.
        /// </summary>
        [Fact]
        public void Agreement_ScrollsAndIsAgreedOnlyWhenTicked_ThenNotAskedAgain()
        {
            T.Fresh();
            Game g = new Game(480, 900);
            g.LeaveSplash();
            Assert.Equal(Overlay.Agreement, g.OverlayState);
            T.Draw(g);
            Assert.True(g.AgMaxScroll > 40);
            PointF p = T.At(g, "rAgText");
            // The press lands inside the text area, and dragging up by 40 should move the content
            // down the text by the same amount.
            g.OnPress(p);
            g.OnDrag(new PointF(p.X, p.Y - 40));
            g.OnRelease();
            Assert.Equal(40, g.AgScroll, 1);
            T.Click(g, "rAgAgree");
            Assert.Equal(Overlay.Agreement, g.OverlayState);
            T.Click(g, "rAgCheck");
            T.Click(g, "rAgAgree");
            Assert.Equal(Overlay.None, g.OverlayState);
            Assert.Contains("agreed=1.1.0", File.ReadAllLines(T.SettingsFile));

            Game next = new Game(480, 900);
            next.LeaveSplash();
            Assert.Equal(Overlay.None, next.OverlayState);
        }

        /// <summary>
        /// A wheel delta of −120, one notch down, must scroll the agreement forward; a later +60
        /// must scroll part of the way back, landing strictly between 0.01 and down − 0.01, so it
        /// neither stays put nor reaches the top.
        /// </summary>
        [Fact]
        public void Wheel_RollingDownMovesTowardTheEndAndUpTowardTheTop()
        {
            T.Fresh();
            using (GameForm f = new GameForm())
            {
                Game g = T.GameOf(f);
                g.LeaveSplash();
                T.Draw(g);
                T.Raise(f, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 10, 10, -120));
                double down = g.AgScroll;
                Assert.True(down > 0);
                T.Raise(f, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 10, 10, 60));
                Assert.InRange(g.AgScroll, 0.01, down - 0.01);
            }
        }

        /// <summary>
        /// Declining shows Declined, and the first Exit press shows ExitBlocked, from which Back
        /// returns to the agreement. Declining again and pressing Exit on both screens closes every
        /// overlay. No settings file may exist afterwards, so declining saves nothing.
        /// </summary>
        [Fact]
        public void Decline_LeadsToExitScreen_AndBackToAgreementOrGame()
        {
            T.Fresh();
            Game g = new Game(480, 900);
            g.LeaveSplash();
            T.Click(g, "rAgDecline");
            Assert.Equal(Overlay.Declined, g.OverlayState);
            T.Click(g, "rDecExit");
            Assert.Equal(Overlay.ExitBlocked, g.OverlayState);
            T.Click(g, "rDecBack");
            Assert.Equal(Overlay.Agreement, g.OverlayState);
            T.Click(g, "rAgDecline");
            T.Click(g, "rDecExit");
            T.Click(g, "rDecExit");
            Assert.Equal(Overlay.None, g.OverlayState);
            Assert.False(File.Exists(T.SettingsFile));
        }

        /// <summary>
        /// Centre of entry i of the private rLinks array, read after a draw; the test below uses
        /// indices 0, 1 and 2 for the agreement, the disclaimer and About.
        /// </summary>
        static PointF Link(Game g, int i)
        {
            T.Draw(g);
            RectangleF r = ((RectangleF[])T.Get(g, "rLinks"))[i];
            return new PointF(r.X + r.Width / 2, r.Y + r.Height / 2);
        }

        /// <summary>
        /// Link 0 opens the agreement at AgScroll 0, and link 1 opens the same overlay with
        /// AgScroll above 0. Link 2 opens About, whose agreement button hands over to the
        /// agreement. About closes by its own button, by a press at (2, 2), or by Escape, and the
        /// game stays in Ready throughout.
        /// </summary>
        [Fact]
        public void Links_OpenAgreementDisclaimerAndAbout()
        {
            T.Fresh();
            using (GameForm f = new GameForm())
            {
                Game g = T.GameOf(f);
                g.AgreeAll();
                g.OnPress(Link(g, 0));
                T.Draw(g);
                Assert.Equal(Overlay.Agreement, g.OverlayState);
                Assert.Equal(0, g.AgScroll);
                T.Click(g, "rAgClose");
                g.OnPress(Link(g, 1));
                T.Draw(g);
                Assert.True(g.AgScroll > 0);
                T.Click(g, "rAgClose");
                Assert.Equal(Overlay.None, g.OverlayState);

                g.OnPress(Link(g, 2));
                Assert.Equal(Overlay.About, g.OverlayState);
                T.Click(g, "rAboutUA");
                Assert.Equal(Overlay.Agreement, g.OverlayState);
                T.Click(g, "rAgClose");
                g.OnPress(Link(g, 2));
                T.Click(g, "rAboutClose");
                Assert.Equal(Overlay.None, g.OverlayState);
                g.OnPress(Link(g, 2));
                T.Draw(g);
                g.OnPress(new PointF(2, 2));
                Assert.Equal(Overlay.None, g.OverlayState);
                g.OnPress(Link(g, 2));
                T.Key(f, Keys.Escape);
                Assert.Equal(Overlay.None, g.OverlayState);
                Assert.Equal(GameState.Ready, g.State);
            }
        }

        /// <summary>
        /// From Idle, the first perfect hop scores 2 plus the next block's kind bonus at combo 1,
        /// and the second adds 4 at combo 2. A hop held for 0.05 short of the next block's near
        /// edge, with GapDistance measured to the block's centre, must fall into Falling and clear
        /// the combo, then end in Over.
        /// </summary>
        [Fact]
        public void Play_PerfectLandingsBuildCombo_MissFallsToOver()
        {
            T.Fresh();
            using (GameForm f = new GameForm())
            {
                Game g = T.GameOf(f);
                g.AgreeAll();
                T.Key(f, Keys.Space);
                Assert.Equal(GameState.Idle, g.State);
                int bonus = Data.Kinds[T.NextBox(g).Kind].Bonus;
                T.Hop(g, g.PerfectHoldMs());
                Assert.Equal(2 + bonus, g.Score);
                Assert.Equal(1, g.Combo);
                T.Hop(g, g.PerfectHoldMs());
                Assert.Equal(2 + bonus + 4, g.Score);
                Assert.Equal(2, g.Combo);
                Box next = T.NextBox(g);
                T.Hop(g, T.HoldFor(g.GapDistance() - next.Size / 2 - 0.05));
                Assert.Equal(GameState.Falling, g.State);
                Assert.Equal(0, g.Combo);
                // Once the figure has dropped below it, the shadow is all that a frame loses when the ground is moved away: it lies where the figure left the ground.
                FallState fall = (FallState)T.Get(g, "fall");
                // The ground height is saved so that it can be restored after the comparison
                // frame.
                double ground = fall.Ground;
                // Wait until the figure is more than twice g.K past the ground, so that it no
                // longer overlaps the shadow.
                Assert.True(T.Until(g, () => fall.Y > ground + g.K * 2, 1));
                // Shake and scene shift are zeroed so that the two frames differ only by the
                // ground change.
                T.Set(g, "shake", 0.0);
                T.Set(g, "sceneShift", 0.0);
                using (Bitmap with = T.Frame(g))
                {
                    fall.Ground = -1e4;
                    using (Bitmap without = T.Frame(g))
                    {
                        // Bounding box of every pixel that differs between the two frames.
                        Rectangle r = Rectangle.Empty;
                        for (int y = 0; y < with.Height; y++)
                            for (int x = 0; x < with.Width; x++)
                                if (with.GetPixel(x, y) != without.GetPixel(x, y)) r = r.IsEmpty ? new Rectangle(x, y, 1, 1) : Rectangle.Union(r, new Rectangle(x, y, 1, 1));
                        // The box centre must lie within 2 pixels of the fall point's X and of the
                        // saved ground Y.
                        Assert.InRange(r.X + r.Width / 2.0, fall.X - 2, fall.X + 2);
                        Assert.InRange(r.Y + r.Height / 2.0, ground - 2, ground + 2);
                    }
                    // The ground is put back so that the fall can continue to Over.
                    fall.Ground = ground;
                }
                Assert.True(T.Until(g, () => g.State == GameState.Over, 2.5));
            }
        }

        /// <summary>
        /// For each special kind, setting the next kind before Reset(false) yields the layout
        /// "normal," followed by that kind. A perfect hop onto it scores 2 plus its bonus (32 for
        /// music) and adds a float text made of the label, a space, a plus sign and the bonus, e.g.
        /// 井盖 +5.
        /// </summary>
        [Fact]
        public void SpecialBlocks_GiveTheirBonusAndLabel()
        {
            T.Fresh();
            foreach (var kind in new[] { Tuple.Create("well", 5, "井盖"), Tuple.Create("gift", 15, "礼盒"), Tuple.Create("music", 30, "音乐盒") })
            {
                Game g = new Game(480, 900);
                g.TestSetNextKind(kind.Item1);
                g.Reset(false);
                Assert.Equal("normal," + kind.Item1, g.TestKinds());
                T.Draw(g);
                T.Hop(g, g.PerfectHoldMs());
                Assert.Equal(2 + kind.Item2, g.Score);
                var texts = (System.Collections.Generic.List<FloatText>)T.Get(g, "texts");
                Assert.Contains(texts, t => t.Text == kind.Item3 + " +" + kind.Item2);
                T.Draw(g);
            }
        }

        /// <summary>
        /// Starting from 9, a perfect hop at combo 1 reaches 11 and shows the 11 分 banner, so a
        /// banner appears when a multiple of ten is passed, not only when it is hit. Starting from
        /// 24 the hop reaches 26, past 25: the banner announces theme 1, and the audio's private
        /// transpose must become 2 within three seconds, the second value of the 0, 2, 4, 7, 9 list
        /// in Data.
        /// </summary>
        [Fact]
        public void Milestones_BannerEveryTenPoints_NewSceneEveryTwentyFive()
        {
            T.Fresh();
            Game g = T.Playing();
            g.TestSetScore(9);
            T.Hop(g, g.PerfectHoldMs());
            Assert.Equal("11 分", g.BannerState.Text);
            g.TestSetScore(24);
            T.Hop(g, g.PerfectHoldMs());
            Assert.Equal("进入 · " + Data.Themes[1].Name, g.BannerState.Text);
            object audio = T.Get(g, "audio");
            Assert.True(T.Until(g, () => (int)T.Get(audio, "transpose") == 2, 3));
            Assert.Equal(Data.Themes[1].Name, g.ThemeName());
        }

        /// <summary>
        /// A perfect hop scores 2, then a short hop ends the run; 2 beats the earlier best, so
        /// NewRecord is set and Best is 2. A press straight after Over is ignored, while one after
        /// 0.5 seconds restarts to Idle with score 0. A new Game still reads Best 2.
        /// </summary>
        [Fact]
        public void GameOver_ShowsRecord_RestartsAfterPause_AndBestIsKept()
        {
            T.Fresh();
            Game g = T.Playing();
            T.Hop(g, g.PerfectHoldMs());
            T.Hop(g, T.HoldFor(g.GapDistance() - T.NextBox(g).Size / 2 - 0.05));
            Assert.True(T.Until(g, () => g.State == GameState.Over, 2.5));
            Assert.True(g.NewRecord);
            Assert.Equal(2, g.Best);
            T.Draw(g);
            g.OnPress(new PointF(-1, -1));
            Assert.Equal(GameState.Over, g.State);
            T.Run(g, 0.5);
            g.OnPress(new PointF(-1, -1));
            Assert.Equal(GameState.Idle, g.State);
            Assert.Equal(0, g.Score);

            Game next = new Game(480, 900);
            Assert.Equal(2, next.Best);
        }

        /// <summary>
        /// R returns a scored game to Idle with score 0. M mutes, and a brand-new Game starts
        /// muted. A left click at (W − 16u − r, 0.045H + 6u + r), with u = Ui and r = 17u, unmutes
        /// and writes muted=0. F11 switches to borderless and back, and a client-area resize must
        /// reach the game's W and H.
        /// </summary>
        [Fact]
        public void Keys_RestartMuteFullScreenAndResize()
        {
            T.Fresh();
            using (GameForm f = new GameForm())
            {
                Game g = T.GameOf(f);
                g.AgreeAll();
                g.TestSetScore(7);
                T.Key(f, Keys.R);
                Assert.Equal(GameState.Idle, g.State);
                Assert.Equal(0, g.Score);

                T.Key(f, Keys.M);
                Assert.True(g.Muted);
                Assert.True(new Game(480, 900).Muted);
                double u = g.Ui, r = 17 * u;
                T.Raise(f, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, (int)(g.W - 16 * u - r), (int)(g.H * .045 + u * 6 + r), 0));
                Assert.False(g.Muted);
                Assert.Contains("muted=0", File.ReadAllLines(T.SettingsFile));

                FormBorderStyle border = f.FormBorderStyle;
                T.Key(f, Keys.F11);
                Assert.Equal(FormBorderStyle.None, f.FormBorderStyle);
                T.Key(f, Keys.F11);
                Assert.Equal(border, f.FormBorderStyle);

                f.ClientSize = new Size(700, 600);
                Assert.Equal(700, g.W);
                Assert.Equal(600, g.H);
            }
        }

        /// <summary>
        /// Waits 60 ms, four periods of the 15 ms audio timer, then returns the MIDI log lines
        /// after the first from lines.
        /// </summary>
        static string[] MidiSince(int from)
        {
            Thread.Sleep(60);
            return File.ReadAllLines(T.MidiLog).Skip(from).ToArray();
        }

        /// <summary>
        /// Finds the first log line that starts with the status and a space, and parses its second
        /// field as hex; a line beginning "91 4e" gives 78.
        /// </summary>
        static int FirstNote(string[] lines, string status)
        {
            return Convert.ToInt32(lines.First(l => l.StartsWith(status + " ")).Split(' ')[1], 16);
        }

        /// <summary>
        /// Status 91 is a note-on on channel 1, the effects channel, and the test takes the first
        /// one after a hop as its jump note, 64 + round(14 · power) in Audio.Jump, so a 900 ms hold
        /// must sound higher than a zero hold. e2 lines are bends on the charge channel, decoded as
        /// LSB | MSB &lt;&lt; 7. The last bend is ChargeStop's reset to 8192, so it is left out of
        /// the order check, and the bend before it must exceed 8192. After muting, no note-on on
        /// channel 1 or 2 and no bend may appear.
        /// </summary>
        [Fact]
        public void Sound_JumpPitchFollowsPower_ChargeBendsUp_MuteSilences()
        {
            T.Fresh();
            Game g = T.Playing();
            Thread.Sleep(60);
            int mark = File.ReadAllLines(T.MidiLog).Length;
            T.Hop(g, 0);
            int weak = FirstNote(MidiSince(mark), "91");

            mark = File.ReadAllLines(T.MidiLog).Length;
            T.Hop(g, 900);
            string[] lines = MidiSince(mark);
            int strong = FirstNote(lines, "91");
            Assert.True(strong > weak);
            int[] bends = lines.Where(l => l.StartsWith("e2 ")).Select(l => Convert.ToInt32(l.Split(' ')[1], 16) | Convert.ToInt32(l.Split(' ')[2], 16) << 7).ToArray();
            Assert.True(bends.Length > 3);
            for (int i = 1; i < bends.Length - 1; i++) Assert.True(bends[i] >= bends[i - 1]);
            Assert.True(bends[bends.Length - 2] > 8192);

            g.Reset(false);
            g.ToggleMute();
            mark = File.ReadAllLines(T.MidiLog).Length;
            T.Hop(g, g.PerfectHoldMs());
            Assert.DoesNotContain(MidiSince(mark), l => l.StartsWith("91") || l.StartsWith("92") || l.StartsWith("e2"));
        }

        /// <summary>
        /// With BENG_SHOT and BENG_DEBUG_LOG set before the form is built, the private OnTick is
        /// called every 15 ms until demoDone is set or 60 seconds pass. The demo must save exactly
        /// the five named screenshots, reach a score of at least 8, and write a log starting with
        /// state=Idle and that score. The finally block clears both variables so that later tests
        /// run without the demo.
        /// </summary>
        [Fact]
        public void AutoDemo_SavesFiveShotsInTheFolder_AndDebugLogWritesState()
        {
            T.Fresh();
            string shots = Path.Combine(T.Dir, "shots");
            string log = Path.Combine(T.Dir, "debug.log");
            if (Directory.Exists(shots)) Directory.Delete(shots, true);
            Environment.SetEnvironmentVariable("BENG_SHOT", shots);
            Environment.SetEnvironmentVariable("BENG_DEBUG_LOG", log);
            try
            {
                using (GameForm f = new GameForm())
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    while (!(bool)T.Get(f, "demoDone") && sw.Elapsed.TotalSeconds < 60)
                    {
                        // OnTick is non-public, so it is invoked by reflection with the form as
                        // sender.
                        typeof(GameForm).GetMethod("OnTick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(f, new object[] { f, EventArgs.Empty });
                        Thread.Sleep(15);
                    }
                    // Ordinal sorting keeps the names in their numbered order: 00, 00a, 00b, 01,
                    // 02.
                    Assert.Equal(new[] { "00-开屏页.png", "00a-赞助页.png", "00b-协议弹窗.png", "01-开始界面.png", "02-游戏中.png" },
                        Directory.GetFiles(shots).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray());
                    Assert.True(T.GameOf(f).Score >= 8);
                    Assert.StartsWith("state=Idle score=" + T.GameOf(f).Score + " ", File.ReadAllText(log));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("BENG_SHOT", null);
                Environment.SetEnvironmentVariable("BENG_DEBUG_LOG", null);
            }
        }
    }
}
