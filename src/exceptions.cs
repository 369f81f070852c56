/*
 * CardedException wraps either a plain message or another exception, and the Carded extension
 * wraps any exception this way.
 */
using System;

namespace Bitsbolts {
    internal class CardedException : Exception {
        internal CardedException() { }
        internal CardedException(string message) : base(message) { }
        internal CardedException(Exception inner) : base(inner.Message, inner) { }
        
        /// <summary>
        /// With an inner exception, this gives its type name followed by its full ToString text,
        /// and otherwise only the message.
        /// </summary>
        internal string ToShortString() {
            if(InnerException != null)
                return $"{InnerException.GetType().Name}: {InnerException.ToString()}";

            return Message;
        }
        
        /// <summary>
        /// This returns a wrapped exception itself, so callers get the original type back.
        /// </summary>
        internal Exception ToException() {
            if(InnerException != null)
                return InnerException;

            return new Exception(Message);
        }
    }
    
    internal static class OopsieExt {
        internal static CardedException Carded(this Exception ex) => new CardedException(ex);
    }
}
