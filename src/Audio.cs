/*
 * Plays effects and a looping background melody through the winmm MIDI output on three channels:
 * melody, effects and a pitch-bent charge tone. Public calls turn each sound into note-ons, sent
 * at once when undelayed, plus timed messages held in a queue: later note-ons and every note-off.
 * A 15 ms timer started by Start sends each due message and steps the melody. The queue and the
 * charge note are changed only under the sync lock. If the device fails to open, the handle stays
 * zero, and every Send and Enqueue then returns without doing anything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace BengYiBeng
{
    // 音效与背景音乐：通过 winmm 的 MIDI 输出（系统自带合成器）发声；在 Linux 上由 stubs/winmm.c 代替
    internal sealed class Audio
    {
        [DllImport("winmm.dll")] private static extern int midiOutOpen(out IntPtr handle, int deviceId, IntPtr callback, IntPtr instance, int flags);
        [DllImport("winmm.dll")] private static extern int midiOutShortMsg(IntPtr handle, int message);
        [DllImport("winmm.dll")] private static extern int midiOutClose(IntPtr handle);

        /// <summary>
        /// Device id −1 opens the MIDI mapper rather than a numbered device.
        /// </summary>
        private const int MidiMapper = -1;
        /// <summary>
        /// The channel number sits in the low four bits of each status byte; ChargeStop relies on
        /// this to find queued charge messages.
        /// </summary>
        private const int ChMusic = 0, ChFx = 1, ChCharge = 2;

        // 背景旋律：音高（0 = 休止），每格 0.25 秒，循环
        private static readonly int[] Melody = { 72, 0, 76, 79, 76, 0, 74, 72, 69, 0, 72, 74, 76, 0, 72, 0, 79, 0, 81, 79, 76, 0, 74, 76, 72, 0, 69, 72, 74, 0, 0, 0 };
        /// <summary>
        /// Melody has 32 entries, so one loop lasts 8 seconds.
        /// </summary>
        private const double Step = 0.25;

        /// <summary>
        /// Note figures for Special, keyed by the same names as Data.Kinds; any other kind, normal
        /// included, plays nothing.
        /// </summary>
        private static readonly Dictionary<string, int[]> SpecialFigures = new Dictionary<string, int[]>
        {
            { "well", new[] { 67, 64, 67 } },
            { "gift", new[] { 72, 76, 79, 84 } },
            { "music", new[] { 79, 84, 88, 91, 96 } }
        };

        private readonly object sync = new object();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Each entry pairs a due time in clock seconds with a fully packed short message (status |
        /// data1 &lt;&lt; 8 | data2 &lt;&lt; 16); the list is unsorted and scanned whole on every
        /// tick.
        /// </summary>
        private readonly List<KeyValuePair<double, int>> queue = new List<KeyValuePair<double, int>>();
        private IntPtr handle = IntPtr.Zero;
        private Timer timer;
        private bool muted;
        private int transpose;
        private int melodyIndex;
        /// <summary>
        /// Clock time at which the next melody step is due.
        /// </summary>
        private double nextMelody;
        /// <summary>
        /// Pitch of the held charge tone, or 0 when none is sounding; while it is 0, ChargeSet and
        /// ChargeStop do nothing.
        /// </summary>
        private int chargeNote;

        public bool Muted
        {
            get { return muted; }
            set
            {
                lock (sync)
                {
                    muted = value;
                    if (!muted || handle == IntPtr.Zero) return;
                    // Muting drops pending messages, including note-offs for notes that are still
                    // sounding, so controller 123 is sent on all three channels to silence them.
                    queue.Clear();
                    chargeNote = 0;
                    for (int ch = 0; ch < 3; ch++) midiOutShortMsg(handle, 0xB0 | ch | (123 << 8));   // 全部音符停止
                }
            }
        }

        public void Start()
        {
            try
            {
                IntPtr h;
                // A non-zero result means the device did not open: handle stays zero, no timer
                // starts, and all later sound calls stay silent.
                if (midiOutOpen(out h, MidiMapper, IntPtr.Zero, IntPtr.Zero, 0) != 0) return;
                handle = h;
                midiOutShortMsg(handle, 0xC0 | ChMusic | (10 << 8));    // 八音盒
                midiOutShortMsg(handle, 0xC0 | ChFx | (9 << 8));        // 钢片琴
                midiOutShortMsg(handle, 0xC0 | ChCharge | (80 << 8));   // 方波
                // The device is closed at process exit under the lock, and handle is set back to
                // zero, so a concurrent tick cannot send to the closed handle.
                AppDomain.CurrentDomain.ProcessExit += (s, e) => { lock (sync) { midiOutClose(handle); handle = IntPtr.Zero; } };
                // The first tick runs at once and then every 15 ms, so queued timings are accurate
                // only to about that period.
                timer = new Timer(Tick, null, 0, 15);
            }
            catch (Exception) { handle = IntPtr.Zero; }
        }

        /// <summary>
        /// Only melody notes are shifted (see Tick); effects keep their pitch.
        /// </summary>
        public void SetTranspose(int semitones) { transpose = semitones; }

        public void StartSound() { Figure(new[] { 60, 64, 67, 72 }, 0.07, 100); }

        public void ChargeStart()
        {
            lock (sync)
            {
                // The bend is reset to centre (LSB 0, MSB 64, that is 8192) before the tone
                // starts, so the tone never begins bent.
                Send(0xE0 | ChCharge, 0, 64);
                chargeNote = 55;
                // The tone's note-off is queued 3 seconds ahead; ChargeStop removes it sooner when
                // the charge ends.
                Note(ChCharge, chargeNote, 70, 0, 3.0);
            }
        }

        public void ChargeSet(double power)
        {
            // Power is clamped to 0..1 and maps to bends 8192..16383; e.g. 0.5 gives 8192 + 4095 =
            // 12287, which is sent as LSB 127 and MSB 95.
            int bend = 8192 + (int)(Math.Max(0, Math.Min(1, power)) * 8191);
            lock (sync) { if (chargeNote != 0) Send(0xE0 | ChCharge, bend & 127, bend >> 7); }
        }

        public void ChargeStop()
        {
            lock (sync)
            {
                if (chargeNote == 0) return;
                // Queued charge messages, such as the pending note-off, are dropped before the
                // immediate note-off and bend reset.
                queue.RemoveAll(q => (q.Value & 0x0F) == ChCharge);
                Send(0x80 | ChCharge, chargeNote, 0);
                Send(0xE0 | ChCharge, 0, 64);
                chargeNote = 0;
            }
        }

        /// <summary>
        /// Power 0 gives note 64 and power 1 gives 78, so stronger jumps sound higher.
        /// </summary>
        public void Jump(double power) { lock (sync) Note(ChFx, 64 + (int)Math.Round(power * 14), 100, 0, 0.18); }

        public void Land() { lock (sync) Note(ChFx, 48, 90, 0, 0.12); }

        public void Perfect(int combo)
        {
            int[] scale = { 0, 2, 4, 5, 7, 9, 11, 12 };
            // The combo picks a major-scale step above 76: combo 1 gives 76, combo 3 gives 80, and
            // 8 or more gives 88; a combo of 0 or less falls back to the first step.
            lock (sync) Note(ChFx, 76 + scale[Math.Max(0, Math.Min(combo, scale.Length) - 1)], 115, 0, 0.3);
        }

        public void Special(string kind)
        {
            int[] fig;
            if (SpecialFigures.TryGetValue(kind, out fig)) Figure(fig, 0.08, 110);
        }

        public void Milestone() { Figure(new[] { 72, 76, 79, 84, 88 }, 0.06, 105); }

        public void Fail() { Figure(new[] { 67, 63, 60, 55 }, 0.11, 95); }

        // 一串音符依次奏出，每个相隔 gap 秒
        private void Figure(int[] notes, double gap, int vel)
        {
            // Each note lasts 1.6 gaps, so neighbouring notes overlap; gap 0.08 puts notes at 0,
            // 0.08 and 0.16 s, each 0.128 s long.
            lock (sync)
                for (int i = 0; i < notes.Length; i++) Note(ChFx, notes[i], vel, i * gap, gap * 1.6);
        }

        // 以下在 sync 锁内调用
        private void Note(int ch, int note, int vel, double delay, double len)
        {
            double now = clock.Elapsed.TotalSeconds;
            // An undelayed note-on goes out immediately, while delayed note-ons and every note-off
            // wait in the queue.
            if (delay <= 0) Send(0x90 | ch, note, vel);
            else Enqueue(now + delay, 0x90 | ch | (note << 8) | (vel << 16));
            Enqueue(now + delay + len, 0x80 | ch | (note << 8));
        }

        private void Enqueue(double at, int msg)
        {
            if (muted || handle == IntPtr.Zero) return;
            queue.Add(new KeyValuePair<double, int>(at, msg));
        }

        private void Send(int status, int d1, int d2)
        {
            if (muted || handle == IntPtr.Zero) return;
            midiOutShortMsg(handle, status | (d1 << 8) | (d2 << 16));
        }

        private void Tick(object state)
        {
            lock (sync)
            {
                double now = clock.Elapsed.TotalSeconds;
                // The i-- after RemoveAt keeps the index on the entry that slid into the removed
                // slot.
                for (int i = 0; i < queue.Count; i++)
                {
                    if (queue[i].Key > now) continue;
                    // Zero data bytes add nothing in Send, so the packed message goes out
                    // unchanged.
                    Send(queue[i].Value, 0, 0);
                    queue.RemoveAt(i--);
                }
                // Due effects are already sent above; the melody only advances while Cfg.Music is
                // set and sound is not muted.
                if (!Cfg.Music || muted || now < nextMelody) return;
                // This keeps the 0.25 s grid while on time but restarts from now after a stall,
                // instead of replaying every missed step: due 10.0 at now 10.01 gives 10.25, while
                // now 12.3 gives 12.3.
                nextMelody = Math.Max(nextMelody + Step, now);
                int note = Melody[melodyIndex];
                melodyIndex = (melodyIndex + 1) % Melody.Length;
                // A rest (0) still advances the index but plays nothing; each note lasts 90 % of a
                // step, leaving a short gap.
                if (note != 0) Note(ChMusic, note + transpose, 58, 0, Step * 0.9);
            }
        }
    }
}
