/*
 * Checks the helpers and rules the game rests on: line wrapping, the colour helpers, the odds of
 * PickKind, theme steps by score, landing scores with the combo cap, and the key=value settings
 * store. Game-based tests start from T.Fresh() and a game already in play.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace BengYiBeng.Tests
{
    // The rules the jobs rest on.
    public class RuleTests
    {
        /// <summary>
        /// At width 120 with a 14-pixel sans font, every line fits and joining the lines restores
        /// the text. Each line except the last overflows once the next line's first character is
        /// added, which is what greedy filling means. Width 1 forces one character per line.
        /// </summary>
        [Fact]
        public void Wrap_FillsEachLineGreedily_BreaksChineseAnywhere()
        {
            using (Bitmap bmp = new Bitmap(10, 10))
            using (Graphics g = Graphics.FromImage(bmp))
            using (Font f = new Font(FontFamily.GenericSansSerif, 14, GraphicsUnit.Pixel))
            {
                string text = AppInfo.UserAgreement[0];
                List<string> lines = Data.Wrap(g, text, f, 120);
                Assert.True(lines.Count > 2);
                Assert.Equal(text, string.Concat(lines));
                for (int i = 0; i < lines.Count; i++)
                {
                    Assert.True(g.MeasureString(lines[i], f).Width <= 120);
                    if (i + 1 < lines.Count) Assert.True(g.MeasureString(lines[i] + lines[i + 1][0], f).Width > 120);
                }
                Assert.Empty(Data.Wrap(g, "", f, 120));
                Assert.Equal(new[] { "蹦", "一", "蹦" }, Data.Wrap(g, "蹦一蹦", f, 1));
            }
        }

        /// <summary>
        /// Hue 480 and −120 wrap to green and blue. Saturation 180 clamps to 100, and lightness 130
        /// or −12 gives white or black. Mix at 0.5 turns 0 and 255 alpha into 128, and Alpha clamps
        /// 3 and −1 to 255 and 0.
        /// </summary>
        [Fact]
        public void Colours_HslWrapsHueAndClamps_MixAndAlphaCoverAllChannels()
        {
            Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), Data.Hsl(0, 100, 50).ToArgb());
            Assert.Equal(Color.FromArgb(0, 255, 0).ToArgb(), Data.Hsl(480, 100, 50).ToArgb());
            Assert.Equal(Color.FromArgb(0, 0, 255).ToArgb(), Data.Hsl(-120, 100, 50).ToArgb());
            Assert.Equal(Color.FromArgb(102, 153, 204).ToArgb(), Data.Hsl(210, 50, 60).ToArgb());
            Assert.Equal(Data.Hsl(30, 100, 50).ToArgb(), Data.Hsl(30, 180, 50).ToArgb());
            Assert.Equal(Color.White.ToArgb(), Data.Hsl(200, 60, 130).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), Data.Hsl(200, 60, -12).ToArgb());

            Color a = Color.FromArgb(0, 10, 20, 30), b = Color.FromArgb(255, 210, 120, 30);
            Assert.Equal(a.ToArgb(), Data.Mix(a, b, 0).ToArgb());
            Assert.Equal(b.ToArgb(), Data.Mix(a, b, 1).ToArgb());
            Assert.Equal(Color.FromArgb(128, 110, 70, 30).ToArgb(), Data.Mix(a, b, 0.5).ToArgb());

            Color c = Data.C("#ff8000");
            Assert.Equal(Color.FromArgb(255, 255, 128, 0).ToArgb(), c.ToArgb());
            Assert.Equal(Color.FromArgb(128, 255, 128, 0).ToArgb(), Data.Alpha(c, 0.5).ToArgb());
            Assert.Equal(255, Data.Alpha(c, 3).A);
            Assert.Equal(0, Data.Alpha(c, -1).A);
        }

        /// <summary>
        /// Over 4000 picks the expected counts are about 3400 normal, 320 well, 180 gift and 100
        /// music, so the 2800 floor and the ordering hold with a wide margin.
        /// </summary>
        [Fact]
        public void PickKind_MostlyNormal_RarerTheLargerTheBonus()
        {
            var counts = new Dictionary<string, int>();
            foreach (string k in Data.Kinds.Keys) counts[k] = 0;
            for (int i = 0; i < 4000; i++) counts[Data.PickKind()]++;
            Assert.True(counts["normal"] > 2800);
            Assert.True(counts["music"] > 0);
            Assert.True(counts["music"] < counts["gift"] && counts["gift"] < counts["well"]);
        }

        /// <summary>
        /// Score 20 still shows theme 0, but 24 already shows theme 1, so the name switches just
        /// before the step at 25. A score of 25 × 5 + 3 = 128 is step 5, which wraps to theme 0.
        /// </summary>
        [Fact]
        public void Theme_BlendsIntoTheNextNearTheStep_AndWrapsAfterTheLast()
        {
            T.Fresh();
            Game g = T.Playing();
            g.TestSetScore(20);
            Assert.Equal(Data.Themes[0].Name, g.ThemeName());
            g.TestSetScore(24);
            Assert.Equal(Data.Themes[1].Name, g.ThemeName());
            g.TestSetScore(25 * Data.Themes.Length + 3);
            Assert.Equal(Data.Themes[0].Name, g.ThemeName());
        }

        /// <summary>
        /// A zero hold stays on the current block: the state remains Idle, the score remains 0, and
        /// GapDistance falls by exactly 0.35. Landing 0.35 of a block size past centre scores 1 and
        /// clears combo 3. With combo 6, a perfect hop raises it to 7 but gains only 12, capped at
        /// 2 × 6, with praise index 5 and the text "神乎其技 +12  x7".
        /// </summary>
        [Fact]
        public void Landing_ShortHopStays_OffCentreScoresOne_PerfectGainCapsAtComboSix()
        {
            T.Fresh();
            Game g = T.Playing();
            double gap = g.GapDistance();
            T.Hop(g, 0);
            Assert.Equal(GameState.Idle, g.State);
            Assert.Equal(0, g.Score);
            Assert.Equal(gap - 0.35, g.GapDistance(), 3);
            Assert.Equal("normal,normal", g.TestKinds());

            T.Set(g, "combo", 3);
            T.Hop(g, T.HoldFor(g.GapDistance() + T.NextBox(g).Size * 0.35));
            Assert.Equal(1, g.Score);
            Assert.Equal(0, g.Combo);

            T.Set(g, "combo", 6);
            T.Hop(g, g.PerfectHoldMs());
            Assert.Equal(1 + 12, g.Score);
            Assert.Equal(7, g.MaxCombo);
            var texts = (List<FloatText>)T.Get(g, "texts");
            Assert.Contains(texts, t => t.Text == Data.Praise[5] + " +12  x7");
        }

        /// <summary>
        /// Setting best twice leaves a single best line holding the latest value, still before
        /// muted; TryGet returns it and reports false for a key never set.
        /// </summary>
        [Fact]
        public void Settings_SetReplacesItsLineAndKeepsTheOthers()
        {
            T.Fresh();
            Game.Settings.Set("best", "3");
            Game.Settings.Set("muted", "1");
            Game.Settings.Set("best", "15");
            Assert.Equal(new[] { "best=15", "muted=1" }, File.ReadAllLines(T.SettingsFile));
            string v;
            Assert.True(Game.Settings.TryGet("best", out v));
            Assert.Equal("15", v);
            Assert.False(Game.Settings.TryGet("agreed", out v));
        }
    }
}
