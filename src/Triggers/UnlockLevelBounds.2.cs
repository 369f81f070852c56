using Bitsbolts.Components;
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Cil;
using System.Linq;

namespace Bitsbolts.Triggers
{
    /// <summary>
    /// Trigger that lets the player move and climb past the room's edges while standing inside it.
    /// </summary>
    [CustomEntity("Bitsbolts/UnlockLevelBounds")]
    [Tracked]
    public class UnlockLevelBounds : Trigger
    {
        public UnlockLevelBounds(EntityData data, Vector2 offset) : base(data, offset)
        {
            // Only a non-empty flag list adds a gate component; with no flags the trigger always
            // applies.
            var requiredFlags = Parsing.ParseFlagstrs(data.Attr("flags"), true);
            if (requiredFlags.Count > 0)
            {
                Add(new FlagstrTrigger(requiredFlags));
            }
        }
        #region Loading
        [OnLoad]
        static internal void Load()
        {
            On.Celeste.Player.ClimbBoundsCheck += OnClimbBoundsCheck;
        }

        [OnUnload]
        static internal void Unload()
        {
            On.Celeste.Player.ClimbBoundsCheck -= OnClimbBoundsCheck;
        }
        #endregion
        #region Behaviors
        /// <summary>
        /// Enter and Stay both clear the bound, so another trigger resetting it on leave is undone
        /// on the next frame while this one still holds the player.
        /// </summary>
        public override void OnEnter(Player player)
        {
            base.OnEnter(player);
            player.EnforceLevelBounds = false;
        }

        public override void OnStay(Player player)
        {
            base.OnStay(player);
            player.EnforceLevelBounds = false;
        }

        public override void OnLeave(Player player)
        {
            base.OnLeave(player);
            player.EnforceLevelBounds = true;
        }

        public override void Removed(Scene scene)
        {
            // Bounds are restored only when no remaining trigger of this type is still triggered,
            // so removing one of several overlapping zones leaves the others working.
            if (scene.Tracker.GetEntities<UnlockLevelBounds>().All(trig => !(trig as UnlockLevelBounds).Triggered))
            {
                foreach (Player player in scene.Tracker.GetEntities<Player>())
                {
                    player.EnforceLevelBounds = true;
                }
            }
            base.Removed(scene);
        }

        static bool OnClimbBoundsCheck(On.Celeste.Player.orig_ClimbBoundsCheck orig, Player player, int direction)
        {
            // Short-circuits: with bounds off the climb check always passes and the original check
            // never runs.
            return !player.EnforceLevelBounds || orig.Invoke(player, direction);
        }
        #endregion
    }
}
