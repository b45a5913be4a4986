/*
 * Runs two cooperative or competitive duo modes and a nuke effect on the overlay. In mode 1
 * players score into two side goals; in mode 2 meteors spawn near the top and fly at the core
 * centred in baseRect, which loses HP when a still-dangerous meteor bursts within 175 units of it.
 * Hit state is shared through baseHP, baseHitT, duoMsg and duoMsgT, which the explosion code
 * writes and the field and HUD drawing read. NukeExplode sets slowAuto and flashT, which TimeScale
 * and DrawNukeOverlay then read. Each draw routine sets its own smoothing mode and switches it
 * back to None before returning.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PortailBureau
{
    internal partial class Overlay : Form
    {
        private void SpawnMeteor()
        {
            // With NextDouble in [0,1), mx lands in [80, W-80), so a meteor never spawns within 80
            // units of either end of that span.
            double mx = 80 + rnd.NextDouble() * (W - 160);
            Obj met = NewObj(Kind.Meteor, mx, 24);
            // Danger starts true; MeteorContact and MeteorBoom both test it to tell a threatening
            // meteor from one that is no longer a threat.
            met.Danger = true;
            // The aim point is the centre of baseRect; the jitter added on the next line spreads
            // the actual paths around it.
            double tx = baseRect.X + baseRect.Width / 2.0;
            double ty = baseRect.Y + baseRect.Height / 2.0;
            // The random offset shifts the target up to 160 units either way horizontally, so
            // meteors don't all follow one line; dy is measured from the spawn height of 24.
            double dx = tx - mx + (rnd.NextDouble() * 2 - 1) * 160, dy = ty - met.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // Speed rises 40 per wave: wave 1 gives 280, wave 5 gives 440.
            double sp = 240 + wave * 40;
            // Dividing by len makes (dx, dy) a unit vector, so the total speed equals sp whatever
            // the distance to the core.
            met.VX = dx / len * sp;
            met.VY = dy / len * sp;
        }

        /// <summary>
        /// Sets Boom on whichever of the two objects is a meteor, leaving a non-meteor partner
        /// untouched. When two meteors touch, coopScore gains 3 only if at least one of them has
        /// Danger cleared. Two still-dangerous meteors colliding just burst with no score.
        /// </summary>
        private void MeteorContact(Obj a, Obj b)
        {
            if (a.K == Kind.Meteor && b.K == Kind.Meteor)
            {
                if (!a.Danger || !b.Danger) coopScore += 3;  // renvoi reussi sur l'autre
            }
            if (a.K == Kind.Meteor) a.Boom = true;
            if (b.K == Kind.Meteor) b.Boom = true;
        }

        private void MeteorBoom(Obj o)
        {
            // Only in mode 2, and only for a meteor whose Danger flag is still set, can the core
            // be damaged; every other meteor simply explodes.
            if (duo == 2 && o.Danger)
            {
                // The core centre is baseRect's corner plus (40, 40), the same point DrawDuoField
                // draws it at. Comparing squared distances avoids a square root: dx = 100 and dy =
                // 120 give 24400, below 30625, so that is a hit.
                double dx = o.X - (baseRect.X + 40), dy = o.Y - (baseRect.Y + 40);
                // baseHitT works as a 0.15 s lockout, so meteors bursting together cost a single
                // HP. While it is positive, DrawDuoField also paints the core white.
                if (dx * dx + dy * dy < 175.0 * 175.0 && baseHitT <= 0)
                {
                    baseHP--; baseHitT = 0.15;
                    // Math.Max keeps the displayed count from going below 0 even if baseHP does.
                    duoMsg = "LE COEUR EST TOUCHE !   " + Math.Max(0, baseHP) + " / 10";
                    duoMsgT = 1.2;
                }
            }
            // The explosion is spawned whether or not the core was hit.
            Explode(o.X, o.Y, 120, o);
        }

        private void DrawPlayer(Obj o)
        {
            // Pid 0 gets the blue palette; any other Pid gets orange.
            Color body = o.Pid == 0 ? BLUE : ORANGE;
            Color bodyD = o.Pid == 0 ? BLUE_D : ORANGE_D;
            float f = (float)o.Facing;
            // hy is the object's bottom edge (Y plus half of H), and every body part is drawn
            // upward from it. Rounding snaps the sprite to whole pixels for the unsmoothed
            // rectangles.
            float cx = (float)Math.Round(o.X), hy = (float)Math.Round(o.Y + o.H / 2.0);
            // fake walk cycle
            bool walking = o.Ground && Math.Abs(o.VX) > 40;
            // When walking, step swings between -5 and +5 and shifts the two legs in opposite
            // directions; at rest both legs stay put.
            float step = walking ? (float)Math.Sin(o.Anim * 14) * 5 : 0;
            g.SmoothingMode = SmoothingMode.None;
            br.Color = System.Drawing.Color.FromArgb(45, 45, 60);                 // jambes
            g.FillRectangle(br, cx - 9 + step, hy - 16, 7, 16);
            g.FillRectangle(br, cx + 2 - step, hy - 16, 7, 16);
            br.Color = body;                            // corps
            g.FillRectangle(br, cx - 10, hy - 34, 20, 19);
            br.Color = bodyD;
            g.FillRectangle(br, cx - 10, hy - 17, 20, 3);
            br.Color = System.Drawing.Color.FromArgb(235, 195, 155);              // tete
            g.FillRectangle(br, cx - 9, hy - 47, 18, 14);
            br.Color = System.Drawing.Color.FromArgb(70, 45, 30);
            g.FillRectangle(br, cx - 9, hy - 48, 18, 5);
            br.Color = System.Drawing.Color.FromArgb(25, 25, 30);   // yeux (face au deplacement)
            // A stunned player gets smaller eyes and three orbiting stars instead of the normal
            // eyes.
            if (o.Stun > 0)
            {
                // f nudges the eyes 2 units toward the facing side, so f = -1 shifts them left.
                g.FillRectangle(br, cx - 5 + f * 2, hy - 41, 2, 2);
                g.FillRectangle(br, cx + 3 + f * 2, hy - 41, 2, 2);
                br.Color = System.Drawing.Color.FromArgb(255, 230, 90);
                for (int i = 0; i < 3; i++)               // étoiles de KO
                {
                    // The stars are 2.1 rad apart and turn at 7 rad/s on a flat ellipse 14 wide
                    // and 3 tall above the head.
                    double a = time * 7 + i * 2.1;
                    g.FillRectangle(br, cx + (float)Math.Cos(a) * 14 - 2, hy - 56 + (float)Math.Sin(a) * 3, 4, 4);
                }
            }
            else
            {
                g.FillRectangle(br, cx - 4 + f * 2, hy - 43, 3, 4);
                g.FillRectangle(br, cx + 3 + f * 2, hy - 43, 3, 4);
            }
            // --- KATANA : shoulder pivot, flips with facing, one slashing sweep ---
            float el = o.SwingT > 0 ? (float)(1 - o.SwingT / 0.22) : -1f;
            // At rest the blade sits at -35 degrees; during a swing it sweeps from -110 to +80.
            float ang = el >= 0 ? -110 + el * 190 : -35;   // sweep overhead → forward-down
            // Save and Restore bracket the transforms so later drawing is unaffected. Translating
            // first, then scaling by f, then rotating puts the rotation inside the mirrored frame,
            // which is why the sweep flips with facing.
            GraphicsState gs = g.Save();
            g.TranslateTransform(cx + f * 9, hy - 26);
            g.ScaleTransform(f, 1);
            g.RotateTransform(ang);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The blade is drawn in local pivot coordinates along +x, from 8 to a tip at 43, with
            // the guard and grip behind it nearer the origin.
            PointF[] blade = {
                new PointF(8, -1.5f), new PointF(40, -6), new PointF(43, -3),
                new PointF(43, 3), new PointF(40, 6), new PointF(8, 1.5f)
            };
            br.Color = SWORD;
            g.FillPolygon(br, blade);
            using (Pen ed = new Pen(SWORD_DARK, 1.5f)) g.DrawPolygon(ed, blade);
            br.Color = SWORD_LIGHT;
            g.FillRectangle(br, 5, -6, 3, 12);               // the guard
            br.Color = HANDLE;
            g.FillRectangle(br, -4, -2, 9, 4);               // hilt / grip (the hand)
            g.Restore(gs);
            // Trail opacity is proportional to the remaining SwingT: 180 at the start of a swing,
            // fading to 0.
            if (o.SwingT > 0)                                 // fading trail arc while swinging
            {
                // The arc box is 84 wide and centred on the sword pivot, so its radius of 42
                // follows the blade tip at 43. For a left facing, start -70 with sweep -190
                // mirrors the right-facing -110/+190, since 180 - (-110) = 290, which is -70.
                using (Pen tr = new Pen(Color.FromArgb((int)(180 * o.SwingT / 0.22), 255, 255, 255), 4f))
                    g.DrawArc(tr, cx + f * 9 - 42, hy - 26 - 42, 84, 84,
                        f > 0 ? -110 : -70, f > 0 ? 190 : -190);
            }
            g.SmoothingMode = SmoothingMode.None;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // The label is built from Pid + 1, so Pid 0 shows J1 and Pid 1 shows J2.
            string tag = "J" + (o.Pid + 1);
            br.Color = body;
            g.DrawString(tag, fontB, br, cx - 10, hy - 74);
            // In mode 1 a small bar shows Power: 7 units per point, capped at 4 points (28 units,
            // the full backing bar). It turns deep orange from 3 upward.
            if (duo == 1)
            {
                br.Color = System.Drawing.Color.FromArgb(120, 0, 0, 0);
                g.FillRectangle(br, cx - 14, hy - 54, 28, 4);
                br.Color = o.Power >= 3 ? System.Drawing.Color.FromArgb(255, 160, 40)
                                        : System.Drawing.Color.FromArgb(255, 230, 120);
                g.FillRectangle(br, cx - 14, hy - 54, 7 * Math.Min(4, o.Power), 4);
            }
        }

        private void DrawBall(Obj o)
        {
            // The radius comes from the object's W, so the ball is drawn at whatever size the
            // object has.
            float r = (float)o.W / 2f;
            float cx = (float)o.X, cy = (float)o.Y;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The fire glow extends 10 units beyond the ball on every side.
            if (o.Fire)                                  // TIR DE FEU
            {
                br.Color = System.Drawing.Color.FromArgb(110, 255, 140, 30);
                g.FillEllipse(br, cx - r - 10, cy - r - 10, r * 2 + 20, r * 2 + 20);
            }
            br.Color = System.Drawing.Color.White;
            g.FillEllipse(br, cx - r, cy - r, r * 2, r * 2);          // ballon de foot
            br.Color = System.Drawing.Color.FromArgb(35, 35, 40);
            for (int i = 0; i < 5; i++)                  // pentagones noirs
            {
                // Five spots sit 72 degrees apart at 0.62 of the radius and rotate with o.Anim; a
                // sixth spot is drawn at the centre afterwards.
                double a = o.Anim + i * Math.PI * 2 / 5;
                float px = cx + (float)Math.Cos(a) * r * 0.62f, py = cy + (float)Math.Sin(a) * r * 0.62f;
                g.FillEllipse(br, px - 5, py - 5, 10, 10);
            }
            g.FillEllipse(br, cx - 6, cy - 6, 12, 12);
            using (Pen oe = new Pen(System.Drawing.Color.FromArgb(40, 40, 45), 2f))
                g.DrawEllipse(oe, cx - r, cy - r, r * 2, r * 2);
            g.SmoothingMode = SmoothingMode.None;
        }

        private void DrawMeteor(Obj o)
        {
            float r = (float)o.W / 2f, cx = (float)o.X, cy = (float)o.Y;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The halo and cracks are orange while Danger is set and pale blue once it is cleared,
            // mirroring the flag MeteorContact and MeteorBoom test.
            br.Color = o.Danger ? System.Drawing.Color.FromArgb(110, 255, 120, 20)
                                : System.Drawing.Color.FromArgb(110, 150, 210, 255);
            g.FillEllipse(br, cx - r - 9, cy - r - 9, r * 2 + 18, r * 2 + 18);   // halo (feu si menace)
            br.Color = System.Drawing.Color.FromArgb(90, 72, 62);
            g.FillEllipse(br, cx - r, cy - r, r * 2, r * 2);
            br.Color = System.Drawing.Color.FromArgb(60, 48, 42);                 // cratères
            g.FillEllipse(br, cx - r * 0.5f, cy - r * 0.6f, r * 0.7f, r * 0.6f);
            g.FillEllipse(br, cx + r * 0.1f, cy + r * 0.1f, r * 0.6f, r * 0.5f);
            using (Pen ae = new Pen(o.Danger ? System.Drawing.Color.FromArgb(255, 170, 40) : System.Drawing.Color.FromArgb(170, 220, 255), 2f))
            {
                g.DrawLine(ae, cx - r * 0.6f, cy, cx, cy + r * 0.3f);
                g.DrawLine(ae, cx, cy + r * 0.3f, cx + r * 0.5f, cy - r * 0.2f);
            }
            g.SmoothingMode = SmoothingMode.None;
        }

        private void DrawDuoField()
        {
            if (duo == 1)
            {
                for (int s = 0; s < 2; s++)
                {
                    // s = 0 draws the left goal from x = 0; s = 1 draws the right goal ending at
                    // W.
                    float gx = s == 0 ? 0 : W - GOALW;
                    float gy = floorY - GOALH;
                    br.Color = System.Drawing.Color.FromArgb(70, 255, 255, 255);
                    g.FillRectangle(br, gx, gy, GOALW, GOALH);       // creux du but
                    using (Pen gl = new Pen(System.Drawing.Color.FromArgb(150, 255, 255, 255), 1)) // filet
                    {
                        // Net lines are spaced 12 units apart in both directions within the goal
                        // mouth.
                        for (float yy = gy; yy < floorY; yy += 12) g.DrawLine(gl, gx, yy, gx + GOALW, yy);
                        for (float xx = gx; xx <= gx + GOALW; xx += 12) g.DrawLine(gl, xx, gy, xx, floorY);
                    }
                    br.Color = s == 0 ? BLUE : ORANGE;
                    // Each 6-unit post sits just outside its goal on the field side, at GOALW on
                    // the left and W-GOALW-6 on the right. It is 240 tall from 10 above the goal
                    // top, independent of GOALH.
                    float px = s == 0 ? GOALW : W - GOALW - 6;
                    g.FillRectangle(br, px, gy - 10, 6, 240);   // poteau
                    // The 60-wide crossbar starts at 0 on the left; on the right it starts 26
                    // inside the goal edge so it overhangs toward the field.
                    g.FillRectangle(br, s == 0 ? 0 : W - GOALW - 26, gy - 10, 60, 8);  // barre transversale
                }
            }
            else if (duo == 2)  // le noyau a defendre
            {
                // This centre must stay in step with the hit test in MeteorBoom, which uses the
                // same baseRect + 40 offset.
                float bx = baseRect.X + 40, by = baseRect.Y + 40;
                // pulse oscillates between 0.95 and 1.05 at 4 rad/s, making the 140-unit glow
                // breathe.
                float pulse = 1f + 0.05f * (float)Math.Sin(time * 4);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                br.Color = System.Drawing.Color.FromArgb(70, 255, 80, 160);
                g.FillEllipse(br, bx - 70 * pulse, by - 70 * pulse, 140 * pulse, 140 * pulse);
                // noyau : un losange d'energie
                PointF[] cor = {
                    new PointF(bx, by - 40), new PointF(bx + 34, by - 6),
                    new PointF(bx, by + 40), new PointF(bx - 34, by - 6)
                };
                br.Color = baseHitT > 0 ? System.Drawing.Color.White : System.Drawing.Color.FromArgb(240, 70, 150);
                g.FillPolygon(br, cor);
                br.Color = System.Drawing.Color.FromArgb(255, 160, 210);
                PointF[] reflet = { new PointF(bx, by - 40), new PointF(bx + 14, by - 6), new PointF(bx, by + 10), new PointF(bx - 14, by - 6) };
                g.FillPolygon(br, reflet);
                using (Pen cp = new Pen(System.Drawing.Color.FromArgb(120, 20, 60), 2.5f)) g.DrawPolygon(cp, cor);
                g.SmoothingMode = SmoothingMode.None;
                // There are ten pips, matching the "/ 10" in MeteorBoom's message. Pips with index
                // below baseHP are lit, so baseHP 7 lights the first seven.
                for (int i = 0; i < 10; i++)
                {
                    br.Color = i < baseHP ? System.Drawing.Color.FromArgb(240, 70, 150) : System.Drawing.Color.FromArgb(120, 40, 40, 50);
                    g.FillRectangle(br, bx - 75 + i * 15, by - 70, 12, 9);
                }
            }
        }

        private void DrawDuoHud()
        {
            // Mode 0 has no duo HUD at all.
            if (duo == 0) return;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            if (duo == 1)
            {
                string sc = goals[0] + "  :  " + goals[1];
                SizeF ss = g.MeasureString(sc, fontBig);
                // The score string is centred; the backing box extends 90 past each side to hold
                // the coloured J1 and J2 labels.
                float sx = W / 2f - ss.Width / 2, sy = 14;
                br.Color = System.Drawing.Color.FromArgb(190, 14, 16, 22);
                g.FillRectangle(br, sx - 90, sy - 4, ss.Width + 180, ss.Height + 8);
                br.Color = BLUE;
                g.DrawString("J1", fontBig, br, sx - 80, sy);
                br.Color = System.Drawing.Color.White;
                g.DrawString(sc, fontBig, br, sx, sy);
                br.Color = ORANGE;
                g.DrawString("J2", fontBig, br, sx + ss.Width + 22, sy);
                br.Color = System.Drawing.Color.FromArgb(200, 255, 255, 255);
                g.DrawString("matchs gagnes  " + duelWins[0] + " - " + duelWins[1], fontS, br, W / 2f - 60, sy + ss.Height + 6);
            }
            else
            {
                string hud = "VAGUE " + wave + "     SCORE " + coopScore + "     record : vague " + bestWave;
                SizeF hs = g.MeasureString(hud, fontMid);
                br.Color = System.Drawing.Color.FromArgb(190, 14, 16, 22);
                g.FillRectangle(br, W / 2f - hs.Width / 2 - 14, 12, hs.Width + 28, hs.Height + 10);
                br.Color = System.Drawing.Color.FromArgb(255, 210, 90);
                g.DrawString(hud, fontMid, br, W / 2f - hs.Width / 2, 17);
            }
            // The key help shows during the first 12 of duoTime and comes back whenever a message
            // is active.
            if (duoTime < 12 || duoMsgT > 0)   // rappel des touches, puis disparait
            {
                string keys = "J1 : Z Q S D bouger/sauter (x2)   F epee   G portail BLEU"
                    + "          J2 : fleches   Entree epee   Maj droite (ou 0) portail ORANGE";
                string guide = duo == 1
                    ? "Marque dans le but adverse. Ton portail peut etre la sortie de l'autre... 4 touches de balle = FRAPPE DE FEU.   J : changer de mode"
                    : "Renvoyez les meteores a l'epee (ou par les portails) avant qu'ils touchent le coeur.   J : changer de mode";
                SizeF ks = g.MeasureString(keys, fontS), gs = g.MeasureString(guide, fontS);
                // The panel fits the wider of the two lines plus 24 of padding. It sits at 86 in
                // mode 1, clearing the score and wins lines, and at 58 in mode 2 under the single
                // HUD line.
                float w = Math.Max(ks.Width, gs.Width) + 24, gy = duo == 1 ? 86 : 58, gx = W / 2f - w / 2;
                br.Color = System.Drawing.Color.FromArgb(170, 14, 16, 22);
                g.FillRectangle(br, gx, gy, w, 50);
                br.Color = System.Drawing.Color.White;
                g.DrawString(keys, fontS, br, gx + 12, gy + 5);
                br.Color = System.Drawing.Color.FromArgb(255, 220, 120);
                g.DrawString(guide, fontS, br, gx + 12, gy + 26);
            }
            if (duoMsgT > 0)
            {
                // Opacity stays full while duoMsgT is 0.5 or more, then fades linearly; for
                // example, duoMsgT 0.25 gives 127. The backdrop uses the same curve scaled down to
                // at most 180.
                int a = (int)(255 * Math.Min(1, duoMsgT * 2));
                SizeF gs = g.MeasureString(duoMsg, fontBig);
                float gx = W / 2f - gs.Width / 2, gy = floorY * 0.38f;
                br.Color = System.Drawing.Color.FromArgb(a * 180 / 255, 0, 0, 0);
                g.FillRectangle(br, gx - 20, gy - 8, gs.Width + 40, gs.Height + 16);
                br.Color = System.Drawing.Color.FromArgb(a, 255, 230, 120);
                g.DrawString(duoMsg, fontBig, br, gx, gy);
            }
        }

        private double TimeScale()
        {
            // The two slowdowns multiply: the key alone gives 0.25, slowAuto alone gives 0.3, and
            // both together give 0.075.
            return (slowKey ? 0.25 : 1.0) * (slowAuto > 0 ? 0.3 : 1.0);
        }
        private void ToggleSlow()
        {
            slowKey = !slowKey;
            ShowToast(slowKey ? "RALENTI active  (L pour revenir)" : "Vitesse normale");
        }

        /// <summary>
        /// Runs the whole blast at once: it marks the source dead, spawns the effect particles,
        /// gives radial impulses with falloff to objects within R, then hits ragdolls and tiles and
        /// clears snow.
        /// </summary>
        private void NukeExplode(Obj src)
        {
            // Marking src dead and dropping any grab on it first keeps it out of the impulse loop
            // below, which also skips it explicitly.
            src.Dead = true;
            if (src == grabbed) grabbed = null;
            double cx = src.X, cy = src.Y, R = 950;
            Stat("nukes");
            // The third argument grows with the scene: 10 objects and 3 ragdolls give 25 + 10 + 6
            // = 41.
            BoomReward(cx, cy, 25 + objs.Count + rags.Count * 2);
            sfx.Play("nuke"); sfx.Play("boom");
            // flashT above 1 keeps the white flash in DrawNukeOverlay fully opaque at first; it
            // fades once flashT drops below 1.
            flashT = 1.1; nukeShakeT = 2.6;
            // Any positive slowAuto makes TimeScale apply its 0.3 factor.
            slowAuto = 1.4;                  // au ralenti sur l'explosion
            shake = 45;
            // onde de choc + degats graduels (le centre pulverise, le bord repousse)
            Part wave = new Part(); wave.Type = 2; wave.X = cx; wave.Y = cy;
            wave.Life = wave.Max = 0.6; wave.Size = 700; parts.Add(wave);
            Part hot = new Part(); hot.Type = 5; hot.X = cx; hot.Y = cy;
            hot.Life = hot.Max = 1.1; hot.Size = 2600; hot.C = System.Drawing.Color.FromArgb(255, 250, 230); parts.Add(hot);
            Part h2 = new Part(); h2.Type = 5; h2.X = cx; h2.Y = cy;
            h2.Life = h2.Max = 0.8; h2.Size = 1500; h2.C = System.Drawing.Color.FromArgb(255, 170, 60); h2.Delay = 0.1; parts.Add(h2);
            // anneau de mousse qui se souleve, etincelles, braises vers le ciel, fumee epaisse
            for (int i = 0; i < 45; i++)
            {
                // Taking the square root of a uniform value spreads points evenly over the area of
                // a 260-radius disc; the 0.7 factor on Y flattens it into an ellipse.
                double a = rnd.NextDouble() * Math.PI * 2, r = Math.Sqrt(rnd.NextDouble()) * 260;
                Part f = new Part(); f.Type = 1; f.X = cx + Math.Cos(a) * r; f.Y = cy + Math.Sin(a) * r * 0.7;
                f.VX = Math.Cos(a) * 60; f.VY = Math.Sin(a) * 40 - 60; f.Drag = 0.5;
                f.Delay = rnd.NextDouble() * 0.35; f.Life = f.Max = 0.9 + rnd.NextDouble() * 0.6;
                f.Size = 6 + rnd.NextDouble() * 5; parts.Add(f);
            }
            for (int i = 0; i < 34; i++)
            {
                // These particles start near the centre and get strong upward velocities of 260 to
                // 520, forming a rising column.
                Part s = new Part(); s.Type = 1; s.X = cx + (rnd.NextDouble() * 2 - 1) * 50; s.Y = cy - rnd.NextDouble() * 60;
                s.VX = (rnd.NextDouble() * 2 - 1) * 20; s.VY = -260 - rnd.NextDouble() * 260; s.Drag = 0.7;
                s.Delay = 0.15 + rnd.NextDouble() * 0.6;
                s.Life = s.Max = 2.4 + rnd.NextDouble() * 1.2; s.Size = 5 + rnd.NextDouble() * 3; parts.Add(s);
            }
            for (int i = 0; i < 40; i++)   // croûte de mousse qui retombe en miettes lourdes
            {
                double a = rnd.NextDouble() * Math.PI * 2;
                // This ring is placed 380 above the blast centre and flung outward, so its pieces
                // fall from high up.
                Part m = new Part(); m.Type = 1; m.X = cx + Math.Cos(a) * 60; m.Y = cy - 380 + Math.Sin(a) * 30;
                m.VX = Math.Cos(a) * (120 + rnd.NextDouble() * 160); m.VY = -120 + Math.Sin(a) * 50; m.Drag = 0.6;
                m.Delay = 0.5 + rnd.NextDouble() * 0.5;
                m.Life = m.Max = 2.6 + rnd.NextDouble() * 1.2; m.Size = 7 + rnd.NextDouble() * 4; parts.Add(m);
            }
            System.Drawing.Color[] fire = {
                System.Drawing.Color.FromArgb(255, 245, 160), System.Drawing.Color.FromArgb(255, 190, 60),
                System.Drawing.Color.FromArgb(255, 110, 30), System.Drawing.Color.FromArgb(220, 60, 20) };
            for (int i = 0; i < 140; i++)  // debris brulants (cubes) + etincelles sur le bureau
            {
                // There are 140 bits at speeds from 400 to 1800, each with an extra 300 upward so
                // the spray leans skyward.
                double a = rnd.NextDouble() * Math.PI * 2, spd = 400 + rnd.NextDouble() * 1400;
                AddBit(cx, cy, Math.Cos(a) * spd, Math.Sin(a) * spd - 300, fire[rnd.Next(fire.Length)], 5 + rnd.Next(8), 0.4, 1.0);
            }
            // epaisse fumee sombre qui monte
            for (int i = 0; i < 70; i++)
            {
                Part sm = new Part(); sm.Type = 0; sm.X = cx + (rnd.NextDouble() * 2 - 1) * 400; sm.Y = cy + (rnd.NextDouble() * 2 - 1) * 120;
                sm.VX = (rnd.NextDouble() * 2 - 1) * 200; sm.VY = -60 - rnd.NextDouble() * 200; sm.Drag = 0.8; sm.Grav = -0.02;
                sm.Life = sm.Max = 2.0 + rnd.NextDouble() * 2.0; sm.Delay = 0.3 + rnd.NextDouble() * 0.8;
                // v runs from 60 to 139, so v - 15 stays at 45 or more and every colour channel
                // remains valid.
                sm.Size = 10 + rnd.Next(16); int v = 60 + rnd.Next(80); sm.C = System.Drawing.Color.FromArgb(210, v, v - 10, v - 15); parts.Add(sm);
            }
            foreach (Obj o in objs)
            {
                if (o.Dead || o == src) continue;
                // Impulses fall off linearly: an object at 475 gets power 0.5, an outward push of
                // 2100 and an extra 600 upward.
                double dx = o.X - cx, dy = o.Y - cy, dist = Math.Sqrt(dx * dx + dy * dy);
                if (dist > R) continue;
                double power = 1.0 - dist / R;
                // Blocks within 480 are destroyed outright and receive no impulse.
                if (o.K == Kind.Block && dist < 480) { o.Dead = true; Debris(o.X, o.Y, Sprites.BlockColors); continue; }
                // Explosive objects in range are ignited with a random value between 0.2 and 1.1,
                // so they chain-react at staggered moments.
                if (IsBoom(o)) Ignite(o, 0.2 + rnd.NextDouble() * 0.9);  // en cascade
                // Meteors are only flagged with Boom and get no push.
                if (o.K == Kind.Meteor) { o.Boom = true; continue; }     // catapulte par l'onde
                if (o.K == Kind.Player) o.Stun = Math.Max(o.Stun, 2);
                // Within 1 unit of the centre the direction falls back to straight up, which
                // avoids dividing by a near-zero distance.
                double nx = dist > 1 ? dx / dist : 0, ny = dist > 1 ? dy / dist : -1;
                o.VX += nx * 4200 * power; o.VY += ny * 4200 * power - 1200 * power;
                // Clearing Ground lets the launched object fly instead of staying pinned to the
                // floor.
                o.Ground = false;
                if (o == grabbed) grabbed = null;
            }
            ExplodeRagdolls(cx, cy, R, 4000);
            ExplodeTiles(cx, cy, 520, true);
            // Every floorSnow entry and all icon snow are cleared by the blast.
            for (int i = 0; i < floorSnow.Length; i++) floorSnow[i] = 0;
            iconSnow.Clear();
        }
        private void NukeTick(Obj o, double dt)
        {
            // The beep interval shortens as the fuse runs down: 0.5 s above 2, 0.25 s above 1,
            // then 0.12 s.
            beepT -= dt;
            if (beepT <= 0)
            {
                sfx.Play("beep");
                beepT = o.Fuse > 2 ? 0.5 : o.Fuse > 1 ? 0.25 : 0.12;
            }
        }

        private void DrawNuke(Obj o)
        {
            float cx = (float)o.X, cy = (float)o.Y, w = (float)o.W, h = (float)o.H;
            // The blink toggles every quarter unit of Fuse, then every tenth once Fuse drops below
            // 1. For example, Fuse 2.6 gives (int)10.4 = 10, which is even, so the nuke shows
            // white.
            bool flash = o.Lit && ((int)(o.Fuse * (o.Fuse < 1 ? 10 : 4)) % 2 == 0);
            // The casing swells as Fuse falls under 1.5, reaching 1.09 times its size at Fuse 0.
            float beat = o.Lit ? 1f + 0.06f * (float)Math.Max(0, 1.5 - o.Fuse) : 1f;
            w *= beat; h *= beat;
            // The corner is recomputed after scaling so the swelling stays centred on (cx, cy).
            float x = cx - w / 2, y = cy - h / 2;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            br.Color = flash ? System.Drawing.Color.White : System.Drawing.Color.FromArgb(240, 200, 30);
            g.FillRectangle(br, x, y + 4, w, h - 8);
            g.FillEllipse(br, x, y, w, 10);
            g.FillEllipse(br, x, y + h - 10, w, 10);
            br.Color = System.Drawing.Color.FromArgb(30, 30, 30);                          // bandes
            // Six hazard stripes, each a parallelogram w/6 wide, run along the top and bottom
            // bands.
            for (int i = 0; i < 6; i++)
            {
                float bx = x + i * w / 6;
                g.FillPolygon(br, new PointF[] { new PointF(bx, y + 6), new PointF(bx + w / 12, y + 6),
                    new PointF(bx + w / 6, y + 14), new PointF(bx + w / 12, y + 14) });
                g.FillPolygon(br, new PointF[] { new PointF(bx, y + h - 14), new PointF(bx + w / 12, y + h - 14),
                    new PointF(bx + w / 6, y + h - 6), new PointF(bx + w / 12, y + h - 6) });
            }
            // The trefoil is three 60-degree wedges spaced 120 degrees apart, then a yellow disc
            // and a black dot over the middle.
            float R = w * 0.3f;            // trefle de radiation
            br.Color = System.Drawing.Color.FromArgb(30, 30, 30);
            for (int i = 0; i < 3; i++)
                g.FillPie(br, cx - R, cy - R, R * 2, R * 2, -120 + i * 120, 60);
            br.Color = flash ? System.Drawing.Color.White : System.Drawing.Color.FromArgb(240, 200, 30);
            g.FillEllipse(br, cx - R * 0.35f, cy - R * 0.35f, R * 0.7f, R * 0.7f);
            br.Color = System.Drawing.Color.FromArgb(30, 30, 30);
            g.FillEllipse(br, cx - R * 0.22f, cy - R * 0.22f, R * 0.44f, R * 0.44f);
            using (Pen no = new Pen(System.Drawing.Color.FromArgb(120, 90, 10), 2f))
                g.DrawRectangle(no, x, y + 4, w, h - 8);
            if (o.Lit)
            {
                br.Color = ((int)(time * 8) % 2 == 0) ? System.Drawing.Color.FromArgb(255, 40, 30) : System.Drawing.Color.FromArgb(120, 20, 20);
                g.FillEllipse(br, cx - 6, y - 10, 12, 12);                               // gyrophare
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // The countdown rounds up, so Fuse 2.3 shows 3.
                string s = Math.Ceiling(o.Fuse).ToString();
                br.Color = System.Drawing.Color.FromArgb(255, 60, 40);
                g.DrawString(s, fontMid, br, cx - 8, y - 42);
            }
            g.SmoothingMode = SmoothingMode.None;
        }

        private void DrawNukeOverlay()
        {
            bool lit = false;
            // One lit, living nuke is enough to turn on the pulsing red border.
            foreach (Obj o in objs) if (o.K == Kind.Nuke && o.Lit && !o.Dead) { lit = true; break; }
            if (lit)
            {
                // a swings between 10 and 170 at 12 rad/s.
                int a = (int)(90 + 80 * Math.Sin(time * 12));
                using (Pen rp = new Pen(System.Drawing.Color.FromArgb(Math.Max(0, a), 255, 30, 20), 16))
                    g.DrawRectangle(rp, 8, 8, W - 16, floorY - 16);
            }
            if (flashT > 0)
            {
                // The flash covers the whole surface, fully opaque while flashT is 1 or more and
                // fading linearly after that.
                br.Color = System.Drawing.Color.FromArgb((int)(255 * Math.Min(1, flashT)), 255, 252, 240);
                g.FillRectangle(br, 0, 0, W, H);
            }
        }

        private void CycleWeather()
        {
            // The index wraps through 0 to 3, so WeatherNames needs at least four entries.
            weather = (weather + 1) % 4;
            ShowToast("Meteo : " + WeatherNames[weather] + "   (O pour changer)");
        }
    }
}
