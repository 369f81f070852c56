using Monocle;
using System.Collections;

namespace Bitsbolts.Components {
    internal partial class AfterUpdateCoroutine {
        /// <summary>
        /// Steps the routine once per scene after-update, as the engine's Coroutine steps its own: a
        /// yielded enumerator runs nested, a yielded number waits that many seconds.
        /// </summary>
        private void AfterUpdate() {
            if (!this.Active)
                return;
            this.ended = false;
            if (this.waitTimer > 0f) {
                this.waitTimer -= this.UseRawDeltaTime ? Engine.RawDeltaTime : Engine.DeltaTime;
                return;
            }
            if (this.enumerators.Count == 0)
                return;
            IEnumerator now = this.enumerators.Peek();
            if (now.MoveNext() && !this.ended) {
                if (now.Current is int wait) {
                    this.waitTimer = wait;
                } else if (now.Current is float waitFloat) {
                    this.waitTimer = waitFloat;
                } else if (now.Current is IEnumerator nested) {
                    this.enumerators.Push(nested);
                }
            } else if (!this.ended) {
                this.enumerators.Pop();
                if (this.enumerators.Count == 0) {
                    this.Finished = true;
                    this.Active = false;
                    if (this.RemoveOnComplete)
                        this.RemoveSelf();
                }
            }
        }
    }
}
