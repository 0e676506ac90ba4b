/*
 * Static helpers and tables: random ranges, clamping and interpolation, colours from hex, alpha,
 * mixing and HSL, the block kinds and their odds, the five scene themes, praise words and a line
 * wrapper for text without spaces. Rnd is a single shared generator, used by Rand and PickKind.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace BengYiBeng
{
    internal static class Data
    {
        public static readonly Random Rnd = new Random();

        public static double Rand(double a, double b) { return a + Rnd.NextDouble() * (b - a); }
        public static double Clamp(double v, double lo, double hi) { return v < lo ? lo : (v > hi ? hi : v); }
        public static double Lerp(double a, double b, double t) { return a + (b - a) * t; }

        public static Color C(string hex)
        {
            // The hex digits give RGB and the top byte is forced to 255, so "#ff8000" becomes
            // opaque (255, 128, 0).
            return Color.FromArgb(unchecked((int)0xFF000000) | Convert.ToInt32(hex.TrimStart('#'), 16));
        }

        public static Color Alpha(Color c, double a)
        {
            // The alpha is clamped to 0..1, then scaled and rounded; 0.5 gives 127.5, which rounds
            // to 128.
            return Color.FromArgb((int)Math.Round(Clamp(a, 0, 1) * 255), c);
        }

        public static Color Mix(Color a, Color b, double f)
        {
            // All four channels, alpha included, are interpolated and rounded; at f 0.5 between
            // alpha 0 and 255 the result is 128.
            return Color.FromArgb(
                (int)Math.Round(Lerp(a.A, b.A, f)), (int)Math.Round(Lerp(a.R, b.R, f)),
                (int)Math.Round(Lerp(a.G, b.G, f)), (int)Math.Round(Lerp(a.B, b.B, f)));
        }

        public static Color Hsl(double h, double s, double l)
        {
            // The hue is wrapped into 0..360 even when negative, then scaled to 0..1: −120 becomes
            // 240 and 480 becomes 120.
            h = ((h % 360) + 360) % 360 / 360;
            s = Clamp(s, 0, 100) / 100;
            l = Clamp(l, 0, 100) / 100;
            // q and p are the high and low channel levels of standard HSL; lightness 0.6 and
            // saturation 0.5 give q 0.8 and p 0.4.
            double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
            double p = 2 * l - q;
            int Channel(double t)
            {
                if (t < 0) t += 1;
                if (t > 1) t -= 1;
                // The piecewise ramp rises over the first sixth, holds q until one half, falls
                // until two thirds, then holds p.
                double v = t < 1 / 6.0 ? p + (q - p) * 6 * t : t < 0.5 ? q : t < 2 / 3.0 ? p + (q - p) * (2 / 3.0 - t) * 6 : p;
                return (int)Math.Round(v * 255);
            }
            // Red, green and blue sample the ramp a third of a turn apart; for hue 210, saturation
            // 50 and lightness 60 this gives (102, 153, 204).
            return Color.FromArgb(Channel(h + 1 / 3.0), Channel(h), Channel(h - 1 / 3.0));
        }

        // 普通方块的色相、饱和度、亮度取负值：使用当前场景的配色（见 Game.PushBox）
        public static readonly Dictionary<string, BoxKind> Kinds = new Dictionary<string, BoxKind>
        {
            { "normal", new BoxKind { Hue = -1, Sat = -1, Light = -1, Bonus = 0, Label = "", Deco = null } },
            { "well", new BoxKind { Hue = 205, Sat = 24, Light = 62, Bonus = 5, Label = "井盖", Deco = "well" } },
            { "gift", new BoxKind { Hue = 350, Sat = 78, Light = 64, Bonus = 15, Label = "礼盒", Deco = "gift" } },
            { "music", new BoxKind { Hue = 275, Sat = 70, Light = 66, Bonus = 30, Label = "音乐盒", Deco = "music" } }
        };

        public static string PickKind()
        {
            // The cumulative thresholds give music 2.5 %, gift 4.5 %, well 8 % and normal 85 % of
            // picks.
            double r = Rnd.NextDouble();
            if (r < 0.025) return "music";
            if (r < 0.07) return "gift";
            if (r < 0.15) return "well";
            return "normal";
        }

        // 每 25 分换一个场景；顺序与背景音乐的移调 0、2、4、7、9 对应
        public static readonly Theme[] Themes =
        {
            new Theme { Name = "星夜", Bg = new[] { C("#151a45"), C("#232c6b"), C("#3a3f86"), C("#141838") }, Glow = C("#8fa8ff"), Hues = new[] { 200, 225, 260, 320 }, Sat = 62, Light = 66 },
            new Theme { Name = "晨曦", Bg = new[] { C("#2b2457"), C("#6b4a8a"), C("#d98a8a"), C("#3a2c5c") }, Glow = C("#ffc49a"), Hues = new[] { 15, 35, 340, 190 }, Sat = 72, Light = 68 },
            new Theme { Name = "森林", Bg = new[] { C("#0f2a2a"), C("#1d4a3c"), C("#2f6b4a"), C("#0c2220") }, Glow = C("#a8ffc8"), Hues = new[] { 95, 130, 160, 45 }, Sat = 55, Light = 62 },
            new Theme { Name = "海湾", Bg = new[] { C("#0b2444"), C("#124a78"), C("#1f78a0"), C("#0a1f3a") }, Glow = C("#9ae8ff"), Hues = new[] { 180, 195, 210, 30 }, Sat = 68, Light = 64 },
            new Theme { Name = "晚霞", Bg = new[] { C("#2a1638"), C("#6a2a55"), C("#c0504f"), C("#24122e") }, Glow = C("#ffb27a"), Hues = new[] { 20, 350, 45, 285 }, Sat = 76, Light = 63 }
        };

        // 完美落地的称赞，按连击数（封顶 6）取
        public static readonly string[] Praise = { "完美", "漂亮", "太棒了", "精彩", "无敌", "神乎其技" };

        // 中文没有空格，可在任意两字之间断行；每行至少一个字
        public static List<string> Wrap(Graphics g, string text, Font f, double width)
        {
            List<string> lines = new List<string>();
            string line = "";
            foreach (char ch in text)
            {
                // The current line is measured together with the next character, and the line is
                // closed first if the two exceed width; the length check lets an over-wide
                // character start a line alone instead of closing an empty one.
                if (line.Length > 0 && g.MeasureString(line + ch, f).Width > width)
                {
                    lines.Add(line);
                    line = "";
                }
                line += ch;
            }
            // The last partial line is kept, and empty text yields an empty list.
            if (line.Length > 0) lines.Add(line);
            return lines;
        }
    }
}
