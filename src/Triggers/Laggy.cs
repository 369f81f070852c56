/*
 * Trigger that stalls the game at random intervals while the player overlaps it. Each Laggy adds
 * unscaled frame time to LastLag. After each player update, a hook finds the first overlapping
 * Laggy whose LastLag has passed NextLag. It then blocks the thread for a normally drawn duration
 * of at least 0.03 s, draws a new period and resets LastLag.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Cil;
using MonoMod.Utils;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Bitsbolts.Triggers {

    [Tracked]
    [CustomEntity("Bitsbolts/Laggy")]
    public class Laggy : Celeste.Trigger {
        public readonly float PeriodMean;
        public readonly float PeriodStdev;
        public readonly float DurationMean;
        public readonly float DurationStdev;

        public float LastLag;
        public float NextLag;

        public Laggy(Celeste.EntityData data, Vector2 offset)
            : base (data, offset) {
            PeriodMean = data.Float("periodMean", 1f);
            PeriodStdev = data.Float("periodStdev", 0.5f);
            DurationMean = data.Float("durationMean", 0.2f);
            DurationStdev = data.Float("durationStdev", 0.25f);

            Active = true;

            NextLag = Gaussian(PeriodMean, PeriodStdev, Calc.NextFloat(Calc.Random), Calc.NextFloat(Calc.Random));

            Dictionary<string, bool> flags = Parsing.ParseFlagstrs(data.Attr("flags"));
            if (flags.Count > 0) {
                Add(new Components.FlagstrTrigger(flags));
            }
        }

        [OnLoad]
        public static void Load() {
            On.Celeste.Player.Update += OnPlayerUpdate;
        }

        [OnUnload]
        public static void Unload() {
            On.Celeste.Player.Update -= OnPlayerUpdate;
        }

        public override void Update() {
            base.Update();
            // RawDeltaTime is unscaled, so slowed time rate doesn't stretch the period.
            LastLag += Engine.RawDeltaTime;
        }

        private static void OnPlayerUpdate(On.Celeste.Player.orig_Update orig, Celeste.Player player) {
            orig(player);
            foreach (Laggy laggy in player.CollideAll<Laggy>()) {
                if (laggy.Active && laggy.LastLag > laggy.NextLag) {
                    float lagTime = Math.Max(0.03f, Gaussian(laggy.DurationMean, laggy.DurationStdev, Calc.NextFloat(Calc.Random), Calc.NextFloat(Calc.Random)));
                    laggy.NextLag = Gaussian(laggy.PeriodMean, laggy.PeriodStdev, Calc.NextFloat(Calc.Random), Calc.NextFloat(Calc.Random));
                    // The negative start cancels the stall itself. For a 0.2 s sleep, LastLag
                    // becomes -0.2, and the next frame's raw delta, which includes the sleep,
                    // brings it back near 0.
                    laggy.LastLag = -lagTime;
                    Thread.Sleep((int) (1000 * lagTime));
                    // At most one stall happens per player update, even when several Laggy
                    // triggers overlap.
                    break;
                }
            }
        }

        private static float Gaussian(float mean, float stdev, float rand1, float rand2) {
            // Box–Muller transform. NextFloat is in [0, 1), so 1 - rand1 is never zero and the log
            // stays finite. Results can be negative, and a negative NextLag fires on the next
            // frame.
            float gr = (float) (Math.Sqrt(-2 * Math.Log(1 - rand1)) * Math.Cos(2 * Math.PI * rand2));
            return gr * stdev + mean;
        }
    }
}
