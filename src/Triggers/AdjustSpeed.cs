/*
 * Moves the player's speed toward a target magnitude while they stay inside the trigger, at a
 * fixed rate per second, either on both axes together or on a single axis. Speedup and Slowdown
 * choose whether it may raise or lower the speed, and MinSpeed and MaxSpeed bound which speeds it
 * acts on.
 */
using Bitsbolts.Components;
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using System;

namespace Bitsbolts.Triggers {
    /// <summary>
    /// Trigger that adjusts the player's speed as they touch.
    /// </summary>
    [CustomEntity("Bitsbolts/AdjustSpeed")]
    public class AdjustSpeed : Trigger {
        public readonly float Speed;
        public readonly float Acceleration;
        public readonly float MinSpeed;
        public readonly float MaxSpeed;
        public readonly bool Speedup;
        public readonly bool Slowdown;
        public readonly bool XAxis;
        public readonly bool YAxis;

        public AdjustSpeed(EntityData data, Vector2 offset) : base(data, offset) {
            this.Speed = data.Float("speed");
            this.Acceleration = data.Float("acceleration", 600f);
            this.MinSpeed = data.Float("minSpeed", 0f);
            this.MaxSpeed = data.Float("maxSpeed", Single.PositiveInfinity);
            this.Speedup = data.Bool("speedup", true);
            this.Slowdown = data.Bool("slowdown", true);
            XAxis = data.Bool("xAxis", true);
            YAxis = data.Bool("yAxis", true);
            var flags = Parsing.ParseFlagstrs(data.Attr("flags", ""), true);
            if (flags.Count > 0) Add(new FlagstrCollidable(flags));
        }

        public override void OnStay(Player player)
        {
            base.OnStay(player);

            float mag;
            // With neither axis enabled, every frame the player stays inside throws.
            if (XAxis && YAxis)
                mag = player.Speed.Length();
            else if (XAxis)
                mag = Math.Abs(player.Speed.X);
            else if (YAxis)
                mag = Math.Abs(player.Speed.Y);
            else
                throw new Exception("Trigger affects no axes' speed, won't do anything");

            // Both bounds are inclusive, so a speed exactly at MinSpeed or MaxSpeed is still
            // adjusted.
            if (MinSpeed > mag || mag > MaxSpeed)
                return;

            if (!(mag <= Speed && Speedup) && !(Speed <= mag && Slowdown))
                return;

            // Steps at most Acceleration per second: with mag 200, Speed 100, Acceleration 600 and
            // a 1/60 s frame, newmag is 190.
            float newmag = Calc.Approach(mag, Speed, Acceleration * Engine.DeltaTime);

            if (XAxis && YAxis)
            {
                mag = player.Speed.Length();
                // Keeps the direction and sets the length; a zero speed falls back to a horizontal
                // vector taken from the player's facing.
                player.Speed = Calc.SafeNormalize(player.Speed, new Vector2((float) player.Facing, 0), newmag);
            } else if (XAxis)
            {
                // Math.Sign keeps the direction, but a component of 0 gives 0, so a stopped axis
                // stays at rest.
                player.Speed.X = Math.Sign(player.Speed.X) * newmag;
            } else if (YAxis)
            {
                player.Speed.Y = Math.Sign(player.Speed.Y) * newmag;
            }
        }
    }
}
