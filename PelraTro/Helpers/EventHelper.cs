/*
 * Each RaiseEvent overload takes a delegate field by reference, reads it once into a local, and
 * invokes that copy only when it is non-null, for Action delegates of zero to eight parameters and
 * for EventHandler and EventHandler<TEventArgs>. Passing by ref lets the helper read the caller's
 * current field rather than a value captured at the call site. LogServiceFactory passes its event
 * backing fields this way.
 */
using System;
using System.Threading;

namespace PelraTro.Helpers
{
    public static class EventHelper
    {
        public static void RaiseEvent(ref Action eventDelegate)
        {
            // CompareExchange with null as both value and comparand writes null only when the
            // field already is null, so it never changes the field; it serves as an atomic, fenced
            // read of the current invocation list.
            Action action = Interlocked.CompareExchange(ref eventDelegate, null, null);
            // Checking the local rather than the field means a handler removed on another thread
            // between the check and the call cannot turn the call into a NullReferenceException;
            // that handler may still get this one last call.
            if (action != null)
            {
                // Handlers run synchronously on the calling thread in subscription order; an
                // exception from one propagates to the caller and the remaining handlers in the
                // list are not run.
                action();
            }
        }

        public static void RaiseEvent<TEventParam>(ref Action<TEventParam> eventDelegate, TEventParam eventParam)
        {
            Action<TEventParam> action = Interlocked.CompareExchange(ref eventDelegate, null, null);
            if (action != null)
            {
                action(eventParam);
            }
        }

        /// <summary>
        /// Two-argument form; LogServiceFactory uses it with the logger name as sender and the
        /// message as parameter.
        /// </summary>
        public static void RaiseEvent<TSender, TEventParam>(ref Action<TSender, TEventParam> eventDelegate,
            TSender sender, TEventParam eventParam)
        {
            Action<TSender, TEventParam> action = Interlocked.CompareExchange(ref eventDelegate, null, null);
            if (action != null)
            {
                action(sender, eventParam);
            }
        }

        /// <summary>
        /// Same snapshot pattern for EventHandler&lt;TEventArgs&gt;; the constraint limits
        /// TEventArgs to EventArgs subclasses, and sender is passed through untyped.
        /// </summary>
        public static void RaiseEvent<TEventArgs>(ref EventHandler<TEventArgs> eventHandler, object sender, TEventArgs eventArgs) where TEventArgs : EventArgs
        {
            EventHandler<TEventArgs> handler = Interlocked.CompareExchange(ref eventHandler, null, null);
            if (handler != null)
            {
                handler(sender, eventArgs);
            }
        }

        /// <summary>
        /// Non-generic EventHandler counterpart; callers with no data can pass EventArgs.Empty.
        /// </summary>
        public static void RaiseEvent(ref EventHandler eventHandler, object sender, EventArgs eventArgs)
        {
            EventHandler handler = Interlocked.CompareExchange(ref eventHandler, null, null);
            if (handler != null)
            {
                handler(sender, eventArgs);
            }
        }

        /// <summary>
        /// The three- to eight-argument overloads repeat the same read, check and invoke steps with
        /// the matching Action arity, forwarding arguments in order.
        /// </summary>
        public static void RaiseEvent<TEventArgs1, TEventArgs2, TEventArgs3>(
            ref Action<TEventArgs1, TEventArgs2, TEventArgs3> eventDelegate, 
            TEventArgs1 eventArgs1,
            TEventArgs2 eventArgs2,
            TEventArgs3 eventArgs3)           
        {
            Action<TEventArgs1,TEventArgs2,TEventArgs3> handler = Interlocked.CompareExchange(ref eventDelegate, null, null);
            if (handler != null)
            {
                handler(eventArgs1, eventArgs2, eventArgs3);
            }
        }
        public static void RaiseEvent<TEventArgs1, TEventArgs2, TEventArgs3, TEventArgs4>(
    ref Action<TEventArgs1, TEventArgs2, TEventArgs3, TEventArgs4> eventDelegate,
    TEventArgs1 eventArgs1,
    TEventArgs2 eventArgs2,
    TEventArgs3 eventArgs3,
    TEventArgs4 eventArgs4)
        {
            Action<TEventArgs1, TEventArgs2, TEventArgs3, TEventArgs4> handler = Interlocked.CompareExchange(ref eventDelegate, null, null);
            if (handler != null)
            {
                handler(eventArgs1, eventArgs2, eventArgs3, eventArgs4);
            }
        }
        public static void RaiseEvent<TEventArgs1, TEventArgs2, TEventArgs3, TEventArgs4, TEventArgs5>(
    ref Action<TEventArgs1, TEventArgs2, TEventArgs3, TEventArgs4, TEventArgs5> eventDelegate,
    TEventArgs1 eventArgs1,
    TEventArgs2 eventArgs2,
    TEventArgs3 eventArgs3,
    TEventArgs4 eventArgs4,
    TEventArgs5 eventArgs5)
        {
            Action<TEventArgs1, TEventArgs2, TEventArgs3, TEventArgs4, TEventArgs5> handler = Interlocked.CompareExchange(ref eventDelegate, null, null);
            if (handler != null)
            {
                handler(eventArgs1, eventArgs2, eventArgs3, eventArgs4, eventArgs5);
            }
        }

        public static void RaiseEvent<TEventArgs1, TEventArgs2, TEventArgs3, TEventArgs4, TEventArgs5, TEventArgs6>(
ref Action<TEventArgs1, TEventArgs2, TEventArgs3, TEventArgs4, TEventArgs5, TEventArgs6> eventDelegate,
TEventArgs1 eventArgs1,
TEventArgs2 eventArgs2,
TEventArgs3 eventArgs3,
TEventArgs4 eventArgs4,
TEventArgs5 eventArgs5,
TEventArgs6 eventArgs6)
        {
            Action<TEventArgs1, TEventArgs2, TEventArgs3, TEventArgs4, TEventArgs5, TEventArgs6> handler = Interlocked.CompareExchange(ref eventDelegate, null, null);
            if (handler != null)
            {
                handler(eventArgs1, eventArgs2, eventArgs3, eventArgs4, eventArgs5, eventArgs6);
            }
        }
        public static void RaiseEvent<TEventArgs1, TEventArgs2, TEventArgs3, TEventArgs4, TEventArgs5, TEventArgs6, TEventArgs7>(
ref Action<TEventArgs1, TEventArgs2, TEventArgs3, TEventArgs4, TEventArgs5, TEventArgs6, TEventArgs7> eventDelegate,
TEventArgs1 eventArgs1,
TEventArgs2 eventArgs2,
TEventArgs3 eventArgs3,
TEventArgs4 eventArgs4,
TEventArgs5 eventArgs5,
TEventArgs6 eventArgs6,
TEventArgs7 eventArgs7)
        {
            Action<TEventArgs1, TEventArgs2, TEventArgs3, TEventArgs4, TEventArgs5, TEventArgs6, TEventArgs7> handler = Interlocked.CompareExchange(ref eventDelegate, null, null);
            if (handler != null)
            {
                handler(eventArgs1, eventArgs2, eventArgs3, eventArgs4, eventArgs5, eventArgs6, eventArgs7);
            }
        }

        public static void RaiseEvent<TEventArgs1, TEventArgs2, TEventArgs3, TEventArgs4, TEventArgs5, TEventArgs6, TEventArgs7, TEventArgs8>(
ref Action<TEventArgs1, TEventArgs2, TEventArgs3, TEventArgs4, TEventArgs5, TEventArgs6, TEventArgs7, TEventArgs8> eventDelegate,
TEventArgs1 eventArgs1,
TEventArgs2 eventArgs2,
TEventArgs3 eventArgs3,
TEventArgs4 eventArgs4,
TEventArgs5 eventArgs5,
TEventArgs6 eventArgs6,
TEventArgs7 eventArgs7,
TEventArgs8 eventArgs8)
        {
            Action<TEventArgs1, TEventArgs2, TEventArgs3, TEventArgs4, TEventArgs5, TEventArgs6, TEventArgs7, TEventArgs8> handler = Interlocked.CompareExchange(ref eventDelegate, null, null);
            if (handler != null)
            {
                handler(eventArgs1, eventArgs2, eventArgs3, eventArgs4, eventArgs5, eventArgs6, eventArgs7, eventArgs8);
            }
        }


    }
}
