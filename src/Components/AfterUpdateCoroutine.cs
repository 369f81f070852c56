/*
 * A coroutine component that keeps a stack of enumerators and, once added to an entity, attaches
 * an AfterUpdateHook whose callback is this component's AfterUpdate, so the routine is stepped
 * from the scene's after-update pass. Cancel and Replace reset the shared state (stack, wait
 * timer, Finished, ended), and Removed detaches the hook it created.
 */
using Celeste;
using MonoMod.Cil;
using Microsoft.Xna.Framework;
using Monocle;
using System.Collections.Generic;
using System.Collections;

namespace Bitsbolts.Components {
    internal partial class AfterUpdateCoroutine : Monocle.Component {

        internal bool RemoveOnComplete = true;

        internal bool Finished { get; private set; }
        
        internal bool UseRawDeltaTime;

        private AfterUpdateHook afterUpdateHook;

        private Stack<IEnumerator> enumerators;

        private float waitTimer;

        private bool ended;

        /// <summary>
        /// The given routine becomes the bottom of the stack, and the component starts Active
        /// because it is built with base(true, false).
        /// </summary>
        internal AfterUpdateCoroutine(IEnumerator routine, bool removeOnComplete = true) : base(true, false) {
            this.enumerators = new Stack<IEnumerator>();
            this.enumerators.Push(routine);
            this.RemoveOnComplete = removeOnComplete;
        }

        /// <summary>
        /// Starts inactive with an empty stack, so nothing runs until Replace supplies a routine
        /// and sets Active.
        /// </summary>
        internal AfterUpdateCoroutine(bool removeOnComplete = true) : base(false, false) {
            this.enumerators = new Stack<IEnumerator>();
            this.RemoveOnComplete = removeOnComplete;
        }

        /// <summary>
        /// Emptying the stack and zeroing the timer along with the flags means a later Replace
        /// starts from a clean state.
        /// </summary>
        internal void Cancel() {
            this.Active = false;
            this.Finished = true;
            this.waitTimer = 0f;
            this.enumerators.Clear();
            this.ended = true;
        }

        /// <summary>
        /// Discards every nested enumerator and any pending wait, then restarts with the single new
        /// routine as the whole stack.
        /// </summary>
        internal void Replace(IEnumerator functionCall) {
            this.Active = true;
            this.Finished = false;
            this.waitTimer = 0f;
            this.enumerators.Clear();
            this.enumerators.Push(functionCall);
            this.ended = true;
        }

        public override void Added(Entity entity) {
            base.Added(entity);
            // The hook is kept in a field so Removed can detach exactly the component it added
            // here.
            entity.Add(this.afterUpdateHook = new AfterUpdateHook(this.AfterUpdate));
        }

        public override void Removed(Entity entity) {
            // The null check makes Removed harmless before Added has run or when it is called a
            // second time.
            if (this.afterUpdateHook != null) {
                this.afterUpdateHook.RemoveSelf();
                this.afterUpdateHook = null;
            }
            base.Removed(entity);
        }
    }
}
