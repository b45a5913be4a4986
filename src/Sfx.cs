/*
 * Builds a fixed set of sound effects procedurally when constructed, and plays them through
 * Windows MCI command strings. Each generator fills a float sample array at SR samples per second
 * and passes it through Norm, which scales it to its own peak level. Make then writes the array as
 * a mono 16-bit WAV file into a temp subfolder and opens several MCI aliases on it. Play rotates
 * through those aliases, so rapid repeats of one effect can overlap instead of cutting each other
 * off. The noisy generators use fixed Random seeds, so every run writes identical files.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PortailBureau
{
    class Sfx
    {
        /// <summary>
        /// Sample rate for every generator and for the WAV header; a duration of d seconds becomes
        /// (int)(SR * d) samples.
        /// </summary>
        const int SR = 22050;
        /// <summary>
        /// Checked only in Play, so it can be toggled at any time without touching the opened
        /// aliases.
        /// </summary>
        public bool Muted;
        /// <summary>
        /// Per effect name, the index of the alias that the next Play will use.
        /// </summary>
        Dictionary<string, int> next = new Dictionary<string, int>();
        /// <summary>
        /// Per effect name, how many aliases were opened; Play ignores any name missing here.
        /// </summary>
        Dictionary<string, int> pool = new Dictionary<string, int>();

        public Sfx()
        {
            // If any step throws, the remaining effects are skipped, while effects already made
            // stay playable; Play then silently ignores the missing names.
            try
            {
                string dir = Path.Combine(Path.GetTempPath(), "PortailBureau");
                Directory.CreateDirectory(dir);
                Make(dir, "boom", Boom(), 4);
                Make(dir, "hiss", Hiss(1.5), 3);
                Make(dir, "shotb", Shot(1500, 380), 2);
                Make(dir, "shoto", Shot(1050, 260), 2);
                Make(dir, "whoosh", Whoosh(), 3);
                Make(dir, "pop", Pop(), 3);
                Make(dir, "clang", Clang(), 3);
                Make(dir, "splash", Splash(), 3);
                Make(dir, "boing", Boing(), 3);
                Make(dir, "thud", Thud(), 3);
                Make(dir, "thwack", Thwack(), 3);
                Make(dir, "beep", Tone(1250, 0.09, 0.35f, true), 3);
                Make(dir, "click", Tone(1800, 0.025, 0.30f, true), 3);
                Make(dir, "nuke", Nuke(), 2);
                Make(dir, "thunder", Thunder(), 2);
                Make(dir, "goal", Goal(), 2);
                Make(dir, "glass", Glass(), 3);
                Make(dir, "coin", Arp(new double[] { 1320, 1760 }, 0.06, 18, 0.30f), 4);
                Make(dir, "levelup", Arp(new double[] { 523, 659, 784, 1047, 1319 }, 0.08, 5, 0.5f), 2);
                Make(dir, "rare", Arp(new double[] { 784, 988, 1175, 1568, 1976, 2349 }, 0.06, 3, 0.45f), 2);
                Make(dir, "chest", Chest(), 2);
            }
            catch { }
        }
        /// <summary>
        /// Writes the file, then opens n aliases on it named "pb_" + name + index; for boom with n
        /// = 4 these are pb_boom0 through pb_boom3. It also resets the rotation for that name to 0.
        /// </summary>
        void Make(string dir, string name, float[] s, int n)
        {
            string path = Path.Combine(dir, name + ".wav");
            WriteWav(path, s);
            for (int i = 0; i < n; i++)
                NativeMethods.mciSendString("open \"" + path + "\" type waveaudio alias pb_" + name + i, null, 0, IntPtr.Zero);
            pool[name] = n;
            next[name] = 0;
        }
        /// <summary>
        /// Round-robin playback: with a pool of 3 the alias index goes 0, 1, 2, 0, and so on, and
        /// "from 0" rewinds an alias that already played.
        /// </summary>
        public void Play(string name)
        {
            if (Muted || !pool.ContainsKey(name)) return;
            int i = next[name];
            next[name] = (i + 1) % pool[name];
            NativeMethods.mciSendString("play pb_" + name + i + " from 0", null, 0, IntPtr.Zero);
        }
        /// <summary>
        /// Sends MCI "close all", which closes every MCI device the process opened, including every
        /// pb_ alias.
        /// </summary>
        public void Close() { NativeMethods.mciSendString("close all", null, 0, IntPtr.Zero); }

        /// <summary>
        /// Writes a canonical 44-byte PCM header (mono, 16-bit, SR Hz, byte rate SR*2, block align
        /// 2) followed by the samples; BinaryWriter writes integers little-endian, as RIFF
        /// requires.
        /// </summary>
        static void WriteWav(string path, float[] s)
        {
            using (var bw = new BinaryWriter(File.Create(path)))
            {
                int count = s.Length;
                bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size is the 36 header bytes after this field plus the data bytes; 1000
                // samples give 2000 data bytes and 2036.
                bw.Write(36 + count * 2);
                bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
                bw.Write(16); bw.Write((short)1); bw.Write((short)1); bw.Write(SR); bw.Write(SR * 2);
                bw.Write((short)2); bw.Write((short)16);
                bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
                bw.Write(count * 2);
                foreach (float f in s)
                {
                    // Clamps to [-1, 1] before scaling by 32000, so samples stay within ±32000 and
                    // never wrap the short range.
                    float c = Math.Max(-1f, Math.Min(1f, f));
                    bw.Write((short)(c * 32000f));
                }
            }
        }
        /// <summary>
        /// Scales the array in place so its largest absolute sample equals peak, and returns the
        /// same array; max 0.5 with peak 0.95 multiplies every sample by 1.9. The 0.0001 floor
        /// avoids dividing by zero on an empty or silent array.
        /// </summary>
        static float[] Norm(float[] s, float peak)
        {
            float m = 0.0001f;
            foreach (float f in s) m = Math.Max(m, Math.Abs(f));
            for (int i = 0; i < s.Length; i++) s[i] = s[i] / m * peak;
            return s;
        }

        static float[] Boom() // TNT : basse + sub + craquement filtré
        {
            var r = new Random(1);
            int n = (int)(SR * 1.9);
            float[] s = new float[n];
            double lp = 0, lp2 = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SR;
                // The smoothing coefficient falls from 0.335 toward 0.015, so the noise gets
                // darker as the blast fades.
                double cut = 0.32 * Math.Exp(-t * 2.2) + 0.015;
                double w = r.NextDouble() * 2 - 1;
                // Two cascaded one-pole low-pass filters on white noise give a steeper roll-off
                // than one.
                lp += (w - lp) * cut;
                lp2 += (lp - lp2) * cut;
                // Linear 6 ms attack, then exponential decay.
                double env = t < 0.006 ? t / 0.006 : Math.Exp(-t * 2.3);
                double thump = Math.Sin(2 * Math.PI * (52 - 18 * t) * t) * Math.Exp(-t * 5);
                // Rare random spikes whose probability starts at 0.2% per sample and decays.
                double crack = (r.NextDouble() < 0.002 * Math.Exp(-t * 2)) ? (r.NextDouble() * 2 - 1) : 0;
                // Tanh soft-clips the driven mix before Norm rescales it.
                s[i] = (float)Math.Tanh((lp2 * 4.2 + thump * 0.9 + crack) * env * 1.7);
            }
            return Norm(s, 0.95f);
        }

        static float[] Hiss(double dur)
        {
            var r = new Random(2);
            int n = (int)(SR * dur);
            float[] s = new float[n];
            double lp = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SR;
                double w = r.NextDouble() * 2 - 1;
                lp += (w - lp) * 0.45;
                // White noise minus its low-passed copy leaves only the high part, which gives the
                // hiss.
                double hp = w - lp;
                // 50 ms fade-in and 120 ms fade-out, times a gain ramping from 0.55 to 1.0 over
                // the duration.
                double env = Math.Min(1, t / 0.05) * Math.Min(1, (dur - t) / 0.12) * (0.55 + 0.45 * t / dur);
                double burst = (r.NextDouble() < 0.004) ? (r.NextDouble() * 2 - 1) * 1.4 : 0;
                s[i] = (float)((hp * 0.6 + burst) * env);
            }
            return Norm(s, 0.42f);
        }

        static float[] Shot(double f0, double f1)
        {
            var r = new Random(3);
            double dur = 0.24;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            double ph = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SR;
                // Exponential glide from f0 to f1 across 0.24 s with a 4% wobble; for 1500 to 380,
                // the midpoint at 0.12 s is 1500*sqrt(380/1500), about 755 Hz.
                double f = f0 * Math.Pow(f1 / f0, t / dur) * (1 + 0.04 * Math.Sin(t * 90));
                // The phase is accumulated rather than computed from f*t, so the changing
                // frequency stays continuous.
                ph += 2 * Math.PI * f / SR;
                double v = Math.Sin(ph) + 0.35 * Math.Sin(ph * 2.01) + 0.12 * (r.NextDouble() * 2 - 1);
                s[i] = (float)(v * Math.Exp(-t * 9) * Math.Min(1, t / 0.004));
            }
            return Norm(s, 0.55f);
        }

        static float[] Whoosh()
        {
            var r = new Random(4);
            double dur = 0.38;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            double lp = 0, lp2 = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SR;
                // A half-sine over the duration drives both loudness and filter cutoff, which
                // peaks at 0.24 in the middle.
                double q = Math.Sin(Math.PI * t / dur);
                double cut = 0.02 + 0.22 * q;
                lp += ((r.NextDouble() * 2 - 1) - lp) * cut;
                lp2 += (lp - lp2) * cut;
                s[i] = (float)(lp2 * q);
            }
            return Norm(s, 0.5f);
        }

        static float[] Clang()
        {
            var r = new Random(6);
            double dur = 0.7;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            // Inharmonic partials; each higher one decays faster (rate 5 + 2p) in the loop below.
            double[] parts = { 523, 1131, 1873, 2649, 3407 };
            double[] amps = { 1.0, 0.7, 0.5, 0.35, 0.2 };
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SR;
                double v = 0;
                for (int p = 0; p < parts.Length; p++)
                    v += amps[p] * Math.Sin(2 * Math.PI * parts[p] * t) * Math.Exp(-t * (5 + p * 2));
                // Noise burst fading linearly to zero over the first 10 ms as the strike.
                if (t < 0.01) v += (r.NextDouble() * 2 - 1) * (1 - t / 0.01);
                s[i] = (float)v;
            }
            return Norm(s, 0.45f);
        }

        static float[] Splash()
        {
            var r = new Random(7);
            double dur = 0.45;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            double lp = 0, ph = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SR;
                lp += ((r.NextDouble() * 2 - 1) - lp) * 0.35;
                double env = Math.Min(1, t / 0.008) * Math.Exp(-t * 7);
                // The tone starts at 1400 Hz, falls toward 500 Hz, and wobbles by ±200 Hz.
                double f = 500 + 900 * Math.Exp(-t * 12) + 200 * Math.Sin(t * 70);
                ph += 2 * Math.PI * f / SR;
                s[i] = (float)((lp * 1.2 + Math.Sin(ph) * 0.25 * Math.Exp(-t * 10)) * env);
            }
            return Norm(s, 0.5f);
        }

        static float[] Boing() // ressort : glissando vibré
        {
            double dur = 0.38;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            double ph = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SR;
                // Pitch rises linearly from 170 to 430 Hz with a ±45 Hz wobble.
                double f = 170 + 260 * t / dur + 45 * Math.Sin(t * 55);
                ph += 2 * Math.PI * f / SR;
                s[i] = (float)(Math.Sin(ph) * Math.Exp(-t * 6) * Math.Min(1, t / 0.005));
            }
            return Norm(s, 0.5f);
        }

        static float[] Thud() // sol : coup de grave sec
        {
            var r = new Random(8);
            double dur = 0.2;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            double ph = 0, lp = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SR;
                // Pitch slides from 110 Hz down to 50 Hz over the 0.2 s, mixed with heavily
                // low-passed noise.
                ph += 2 * Math.PI * (110 - 60 * t / dur) / SR;
                lp += ((r.NextDouble() * 2 - 1) - lp) * 0.08;
                s[i] = (float)((Math.Sin(ph) + lp * 2) * Math.Exp(-t * 22));
            }
            return Norm(s, 0.55f);
        }

        static float[] Tone(double f, double dur, float peak, bool square)
        {
            int n = (int)(SR * dur);
            float[] s = new float[n];
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SR;
                double v = Math.Sin(2 * Math.PI * f * t);
                // Square mode keeps only the sign; the 0.6 level is cancelled by Norm, so peak
                // alone sets loudness.
                if (square) v = v > 0 ? 0.6 : -0.6;
                // 2 ms attack and 10 ms release; beep at 0.09 s gives 1984 samples.
                s[i] = (float)(v * Math.Min(1, t / 0.002) * Math.Min(1, (dur - t) / 0.01));
            }
            return Norm(s, peak);
        }

        static float[] Nuke() // frappe nucléaire
        {
            var r = new Random(10);
            double dur = 4.5;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            double lp = 0, lp2 = 0, lp3 = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SR;
                // The coefficient falls from 0.208 toward 0.008 for a long darkening roar; three
                // filter stages make it very dull.
                double cut = 0.20 * Math.Exp(-t * 1.2) + 0.008;
                double w = r.NextDouble() * 2 - 1;
                lp += (w - lp) * cut; lp2 += (lp - lp2) * cut; lp3 += (lp2 - lp3) * cut;
                // 10 ms linear attack, then a slow decay to sustain 4.5 s.
                double fenv = t < 0.010 ? t / 0.010 : Math.Exp(-t * 0.75);
                double sub = Math.Sin(2 * Math.PI * (34 - 6 * t) * t) * Math.Exp(-t * 0.9);
                double crack = (r.NextDouble() < 0.003 * Math.Exp(-t)) ? (r.NextDouble() * 2 - 1) : 0;
                s[i] = (float)Math.Tanh((lp3 * 9.0 + sub * 1.1 + crack * 0.6) * fenv * 2.0);
            }
            return Norm(s, 0.98f);
        }

        static float[] Thunder()
        {
            var r = new Random(11);
            double dur = 2.8;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            double lp = 0, lp2 = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SR;
                double w = r.NextDouble() * 2 - 1;
                // The first 80 ms use a bright cutoff for the crack, then a slowly wavering cutoff
                // between 0.01 and 0.05.
                double cut = (t < 0.08 ? 0.6 : (0.03 + 0.02 * Math.Sin(t * 9)));
                lp += (w - lp) * cut;
                lp2 += (lp - lp2) * 0.08;
                // 4 ms attack, slow decay, and a nested-sine wobble between 0.4 and 1.0 of
                // amplitude.
                double rumble = (t < 0.004 ? t / 0.004 : 1) * Math.Exp(-t * 1.3) * (0.7 + 0.3 * Math.Sin(t * 13 + Math.Sin(t * 3)));
                // Bright noise is mixed in directly only during the first 120 ms; after that only
                // the doubly filtered rumble remains.
                s[i] = (float)((t < 0.12 ? lp * 1.5 : 0) + lp2 * 5.0 * rumble);
            }
            return Norm(s, 0.8f);
        }

        static float[] Goal()
        {
            double[] notes = { 523, 659, 784, 1047 };
            double nd = 0.11;
            // Four notes 0.11 s apart plus a 0.35 s tail: 22050 * 0.79 gives 17419 samples.
            int total = (int)(SR * (nd * notes.Length + 0.35));
            float[] s = new float[total];
            for (int i = 0; i < total; i++)
            {
                double t = i / (double)SR;
                // Index of the latest note that has started, held at the last note after 0.44 s;
                // at t = 0.15 s, k = 1, so notes 0 and 1 sound together.
                int k = Math.Min(notes.Length - 1, (int)(t / nd));
                double lt = t - k * nd;
                double v = 0;
                for (int j = 0; j <= k; j++)
                {
                    double dt = t - j * nd;
                    // Every started note keeps sounding; only the last note decays slowly (rate 3
                    // instead of 9), so it rings out.
                    v += Math.Sin(2 * Math.PI * notes[j] * dt) * Math.Exp(-dt * (j == notes.Length - 1 ? 3 : 9));
                }
                // The 3 ms attack ramp applies only to the first note, because for k > 0 the added
                // 1 saturates the Min.
                s[i] = (float)(v * Math.Min(1, lt / 0.003 + (k > 0 ? 1 : 0)));
            }
            return Norm(s, 0.5f);
        }

        static float[] Glass()
        {
            var r = new Random(12);
            double dur = 0.45;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            double[] parts = { 2400, 3100, 3900, 4700, 5600 };
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SR;
                double v = 0;
                // Each partial gets a phase offset of p radians and a per-sample random gain of 1
                // or 0.6, which makes the tone grainy.
                for (int p = 0; p < parts.Length; p++)
                    v += Math.Sin(2 * Math.PI * parts[p] * t + p) * Math.Exp(-t * (7 + p * 3)) * (r.NextDouble() < 0.5 ? 1.0 : 0.6);
                // Loud noise decaying at rate 30 as the shatter transient.
                v += (r.NextDouble() * 2 - 1) * Math.Exp(-t * 30) * 1.5;
                s[i] = (float)v;
            }
            return Norm(s, 0.45f);
        }

        static float[] Arp(double[] notes, double nd, double decay, float peak)
        {
            // Note k starts at k*nd, followed by a 0.4 s tail; coin (2 notes, 0.06 s) gives 22050
            // * 0.52 = 11466 samples.
            int total = (int)(SR * (nd * notes.Length + 0.4));
            float[] s = new float[total];
            for (int i = 0; i < total; i++)
            {
                double t = i / (double)SR;
                double v = 0;
                for (int k = 0; k < notes.Length; k++)
                {
                    double dt = t - k * nd;
                    // Skips notes that have not started, so each one enters with its own 3 ms
                    // attack.
                    if (dt < 0) continue;
                    v += Math.Sin(2 * Math.PI * notes[k] * dt) * Math.Exp(-dt * decay) * Math.Min(1, dt / 0.003);
                }
                s[i] = (float)v;
            }
            return Norm(s, peak);
        }

        static float[] Chest() // coffre : toc + tintement
        {
            var r = new Random(13);
            double dur = 1.6;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            double lp = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SR;
                lp += ((r.NextDouble() * 2 - 1) - lp) * 0.06;
                // For the first 1.2 s, dark noise pulsed by a 60 rad/s sine for a rattling knock.
                double thud = t < 1.2 ? lp * 3.0 * (0.5 + 0.5 * Math.Sin(t * 60)) : 0;
                // After 50 ms of silence, a two-partial chime at 1320 and 1980 Hz starts at 1.25 s
                // and decays.
                double ring = t > 1.25 ? (Math.Sin(2 * Math.PI * 1320 * (t - 1.25)) + 0.5 * Math.Sin(2 * Math.PI * 1980 * (t - 1.25))) * Math.Exp(-(t - 1.25) * 6) : 0;
                s[i] = (float)(thud + ring);
            }
            return Norm(s, 0.5f);
        }

        static float[] Thwack()
        {
            var r = new Random(9);
            double dur = 0.16;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            double lp = 0, ph = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SR;
                lp += ((r.NextDouble() * 2 - 1) - lp) * 0.25;
                // Pitch falls from 230 to 110 Hz under a very fast decay with a 2 ms attack.
                ph += 2 * Math.PI * (230 - 120 * t / dur) / SR;
                s[i] = (float)((lp * 1.6 + Math.Sin(ph) * 0.8) * Math.Exp(-t * 30) * Math.Min(1, t / 0.002));
            }
            return Norm(s, 0.6f);
        }

        static float[] Pop()
        {
            double dur = 0.1;
            int n = (int)(SR * dur);
            float[] s = new float[n];
            double ph = 0;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SR;
                // Pitch rises from 260 to 960 Hz over 0.1 s with no attack ramp, so it starts
                // abruptly.
                double f = 260 + 700 * t / dur;
                ph += 2 * Math.PI * f / SR;
                s[i] = (float)(Math.Sin(ph) * Math.Exp(-t * 28));
            }
            return Norm(s, 0.4f);
        }
    }
}
