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

        public AdjustSpeed(EntityData data, Vector2 offset) : base(data, offset) {
            this.Speed = data.Float("speed");
            // Units per second. At 60 frames per second, 600 changes the speed by 10 per frame.
            this.Acceleration = data.Float("acceleration", 600f);
            this.MinSpeed = data.Float("minSpeed", 0f);
            this.MaxSpeed = data.Float("maxSpeed", Single.PositiveInfinity);
            this.Speedup = data.Bool("speedup", true);
            this.Slowdown = data.Bool("slowdown", true);
            var flags = Parsing.ParseFlagstrs(data.Attr("flags", ""), true);
            if (flags.Count > 0) Add(new FlagstrCollidable(flags));
        }

        public override void OnStay(Player player) {
            base.OnStay(player);
            float playerSpeed = player.Speed.Length();
            // An inclusive gate on the current speed. The default MaxSpeed of infinity leaves no
            // upper limit.
            if (this.MinSpeed <= playerSpeed && playerSpeed <= this.MaxSpeed) {
                // When the speed already equals Speed, both branches allow it, and Approach leaves
                // it unchanged.
                if ((playerSpeed <= this.Speed && this.Speedup) || (this.Speed <= playerSpeed && this.Slowdown)) {
                    float newPlayerSpeed = Calc.Approach(playerSpeed, this.Speed, this.Acceleration * Engine.DeltaTime);
                    // Scaling the whole vector keeps the direction and changes only its length. A
                    // stationary player is skipped, which avoids dividing by zero.
                    if (playerSpeed > 0f)
                        player.Speed *= newPlayerSpeed / playerSpeed;
                }
            }
        }
    }
}
