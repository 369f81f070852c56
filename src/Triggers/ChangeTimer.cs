/*
 * When the player enters, this trigger changes the level's timer: it keeps an unstarted timer from
 * starting, starts it, stops it or hides it, each according to its own boolean from the entity
 * data. A component built from the parsed "flags" attribute is added only when parsing yields any
 * entries.
 */
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using System.Collections.Generic;
using Bitsbolts.Components;

namespace Bitsbolts.Triggers {
    [CustomEntity("Bitsbolts/ChangeTimer")]
    public class ChangeTimer : Trigger {
        
        public readonly bool PreventStart;
        public readonly bool Start;
        public readonly bool Stop;
        public readonly bool Hide;
        
        public ChangeTimer(EntityData data, Vector2 offset) : base(data, offset) {
            PreventStart = data.Bool("preventStart", false);
            Start = data.Bool("start", false);
            Stop = data.Bool("stop", false);
            Hide = data.Bool("hide", false);
            
            // An empty or missing "flags" attribute parses to an empty dictionary, so no flag
            // component is added.
            Dictionary<string, bool> flags = Parsing.ParseFlagstrs(data.Attr("flags", string.Empty), true);
            if(flags.Count > 0)
                Add(new FlagstrCollidable(flags));
            
            Add(new TransitionTrigger(false));
        }

        public override void OnEnter(Player player) {
            base.OnEnter(player);
            Level level = Scene as Level;
            // This applies only while the timer has not started, since Start below can still
            // override it.
            if (PreventStart && !level.TimerStarted) level.TimerStopped = true;
            if (Start) {
                level.TimerStopped = false;
                level.TimerStarted = true;
            }
            // This runs after Start, so with both set the timer ends up started but stopped.
            if (Stop) level.TimerStopped = true;
            if (Hide) level.TimerHidden = true;
        }
    }
}
