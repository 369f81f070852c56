/*
 * Drives a player entity through a recorded list of ChaserState frames. When added, it schedules
 * PlaybackRoutine as an AfterUpdateCoroutine. Each step picks the frame that matches the elapsed
 * Time, applies it through SetFrame and advances Time by Engine.DeltaTime. After the last frame
 * the component removes itself.
 */
using System.Collections.Generic;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Bitsbolts.Components {
    public class ControllingPlayback : Monocle.Component {

        public readonly List<Player.ChaserState> Timeline;

        /// <summary>
        /// Frame indexes the last applied state and is read by SetFrame, so it must stay a valid
        /// Timeline index. Time is seconds elapsed, compared against TimeStamp.
        /// </summary>
        public int Frame;
        public float Time;

        public Vector2 Origin;

        public ControllingPlayback(List<Player.ChaserState> timeline) : base(true, true) {
            this.Timeline = timeline;
        }

        public override void Added(Entity entity) {
            base.Added(entity);
            entity.Add(new Components.AfterUpdateCoroutine(PlaybackRoutine()) {
                RemoveOnComplete = true,
            });
        }
        public System.Collections.IEnumerator PlaybackRoutine() {
            // Recorded positions are offsets from wherever the entity stands when playback starts.
            this.Origin = this.Entity.Position;
            SetFrame(this.Frame);
            while (true) {
                // Finds the first state stamped after Time; the current frame is the one before
                // it. With stamps 0, 0.5 and 1.0 and Time 0.6, this gives index 2 and then frame
                // 1. A result of 0 stays 0.
                var newFrame = this.Timeline.IndexOf((Player.ChaserState state) => this.Time < state.TimeStamp);
                // A result of -1 means Time has passed every stamp, so the last frame is applied
                // and playback ends.
                if (newFrame == -1) {
                    SetFrame(this.Timeline.Count - 1);
                    break;
                } else {
                    newFrame = (newFrame == 0) ? 0 : newFrame-1;
                }
                if (newFrame >= this.Timeline.Count) {
                    break;
                }
                SetFrame(newFrame);
                yield return null;
                // Time advances after the yield, so the frame applied before the yield matches the
                // time it was shown.
                this.Time += Engine.DeltaTime;
            }
            this.RemoveSelf();
            yield break;
        }

        public void SetFrame(int frame) {
            Player.ChaserState oldState = this.Timeline[this.Frame];
            Player.ChaserState newState = this.Timeline[frame];

            // SetFrame expects the entity to be a Player carrying both a PlayerSprite and a
            // PlayerHair.
            Player player = this.Entity as Player;
            PlayerSprite sprite = this.Entity.Get<PlayerSprite>();
            PlayerHair hair = this.Entity.Get<PlayerHair>();

            this.Entity.Position = this.Origin + newState.Position;
            // The sign of the recorded scale carries the facing. A scale of (-1, 1) gives the
            // sprite (1, 1) and the facing Left. A zero X leaves the facing unchanged.
            sprite.Scale = Calc.Abs(newState.Scale);
            if (sprite.Scale.X != 0) {
                hair.Facing = (Facings) System.Math.Sign(newState.Scale.X);
                player.Facing = hair.Facing;
            }
            
            hair.Color = newState.HairColor;
            // In Playback sprite mode, the body is tinted with the hair color as well.
            if (sprite.Mode == PlayerSpriteMode.Playback) {
                sprite.Color = newState.HairColor;
            }
            
            string animationID = sprite.CurrentAnimationID;
            // Restarts the animation only when it changed and the sprite defines it.
            if (newState.Animation != animationID && sprite.Has(newState.Animation)) {
                sprite.Play(newState.Animation, true);
            }

            player.DashDir = newState.DashDirection;

            this.Frame = frame;
        }

    }
}
