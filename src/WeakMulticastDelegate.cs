using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace PELTELOR.ElreVia.Utilities
{
    /// <summary>
    /// This delegate stores a week reference of the same type as wrapped delegate in order to
    /// prevent memory leaks, since multicast delegates store a permanent reference.
    /// </summary>
    public class WeakMulticastDelegate
    {
        /// <summary>
        /// Weakly holds the delegate target so listeners can be collected; null marks a static
        /// method.
        /// </summary>
        private WeakReference _wr;
        private MethodInfo _method;
        /// <summary>
        /// Next node of a singly linked invocation list; this node is the head and new entries are
        /// inserted right after it.
        /// </summary>
        private WeakMulticastDelegate _next;

        public WeakMulticastDelegate(Delegate dlgt)
        {
            if (dlgt == null)
            {
                throw new ArgumentNullException("dlgt");
            }

            if (dlgt.Target != null)
            {
                _wr = new WeakReference(dlgt.Target);
            }
            _method = dlgt.Method;
        }

        /// <summary>
        /// Mimic similar functionality like Combine in Delegate.
        /// Adds a weak delegate to the end of the invocation list.
        /// </summary>
        /// <returns>Delegate that is new invocation list.</returns>
        public static WeakMulticastDelegate Combine(WeakMulticastDelegate dlgt1, Delegate dlgt2)
        {
            if (dlgt2 == null) return dlgt1;
            if (dlgt1 == null) return new WeakMulticastDelegate(dlgt2);
            return dlgt1.Combine(dlgt2);
        }

        /// <summary>
        /// Mimic similar functionality like CombineUnique in MulticastDelegate
        /// Adds a weak delegate to the end of the invocation list, if no equal
        /// weak delegate exists.
        /// </summary>
        /// <returns>Delegate that is new invocation list.</returns>
        public static WeakMulticastDelegate CombineUnique(WeakMulticastDelegate dlgt1, Delegate dlgt2)
        {
            if (dlgt2 == null) return dlgt1;
            if (dlgt1 == null) return new WeakMulticastDelegate(dlgt2);
            return dlgt1.CombineUnique(dlgt2);
        }

        /// <summary>
        /// Inserts directly after the head, so entries run in the order head, newest, ..., oldest,
        /// not in the order they were added.
        /// </summary>
        private WeakMulticastDelegate Combine(Delegate dlgt)
        {
            WeakMulticastDelegate newMDlgt = new WeakMulticastDelegate(dlgt);
            newMDlgt._next = _next;
            _next = newMDlgt;

            return (this);
        }

        private WeakMulticastDelegate CombineUnique(Delegate dlgt)
        {
            // Currently not checking for Uniqueness
            return Combine(dlgt);
        }

        /// <summary>
        /// Mimic similar functionality like Remove in MulticastDelegate.
        /// Finds delegate and removes it from the list.
        /// </summary>
        /// <returns>Delegate modified invocation list.</returns>
        public static WeakMulticastDelegate Remove(WeakMulticastDelegate dlgt1, Delegate dlgt2)
        {
            if (dlgt1 == null || dlgt2 == null) return (dlgt1);
            return dlgt1.Remove(dlgt2);
        }

        private WeakMulticastDelegate Remove(Delegate dlgt)
        {
            // The head is matched by target identity and method; when it matches, the rest of the
            // list becomes the new head.
            if (_wr != null && dlgt.Target != null)
            {
                object trgt = GetSafeTarget(_wr);
                if (trgt != null && trgt == dlgt.Target && _method == dlgt.Method)
                {
                    return (_next);
                }
            }
            else if (_wr == null && dlgt.Target == null && _method == dlgt.Method)
            {
                return (_next);
            }

            WeakMulticastDelegate cur = _next;
            WeakMulticastDelegate prev = this;
            // Only the first matching node is removed, as with Delegate.Remove.
            while (cur != null)
            {
                if (cur._wr != null && dlgt.Target != null)
                {
                    object trgt = GetSafeTarget(cur._wr);
                    if (trgt != null && trgt == dlgt.Target && cur._method == dlgt.Method)
                    {
                        prev._next = cur._next;
                        break;
                    }
                }
                else if (cur._method == dlgt.Method)
                {
                    // remove it!
                    prev._next = cur._next;
                    break;
                }

                prev = cur;
                cur = cur._next;
            }

            return (this);
        }
        
        /// <summary>
        /// Invokes every live entry in order; the first exception thrown by a handler stops the
        /// rest.
        /// </summary>
        public void Invoke(params object[] args)
        {
            try
            {
                WeakMulticastDelegate cur = this;
                WeakMulticastDelegate prev = null;

                while (cur != null)
                {
                    // Nodes whose target has been collected are unlinked while walking; a dead
                    // head cannot be unlinked because it is this instance.
                    if (cur._wr != null)
                    {
                        // IsAlive can become false before Target is read, so the target is also
                        // checked for null.
                        if (cur._wr.IsAlive)
                        {
                            object t = GetSafeTarget(cur._wr);
                            if (t != null)
                            {
                                cur._method.Invoke(t, args);
                            }
                        }
                        else if (prev != null)
                        {
                            prev._next = cur._next;
                            cur = cur._next;
                            continue;
                        }
                    }
                    else
                    {
                        cur._method.Invoke(null, args);
                    }

                    prev = cur;
                    cur = cur._next;
                }
            }
            catch (TargetInvocationException ex)
            {
                if (ex.InnerException != null)
                {
                    // Rethrows the handler's own exception with its original stack trace instead
                    // of the reflection wrapper.
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
                throw;
            }
        }

        /// <summary>
        /// Like Invoke, but each handler's exception is written to the console and the remaining
        /// handlers still run.
        /// </summary>
        public void InvokeSafe(params object[] args)
        {
            WeakMulticastDelegate cur = this;
            WeakMulticastDelegate prev = null;

            while (cur != null)
            {
                if (cur._wr != null)
                {
                    if (cur._wr.IsAlive)
                    {
                        var target = GetSafeTarget(cur._wr);
                        if (target != null)
                        {
                            try
                            {
                                cur._method.Invoke(target, args);
                            }
                            catch (Exception x)
                            {
                                Console.WriteLine(x);
                            }
                        }
                    }
                    else if (prev != null)
                    {
                        prev._next = cur._next;
                        cur = cur._next;
                        continue;
                    }
                }
                else
                {
                    try
                    {
                        cur._method.Invoke(null, args);
                    }
                    catch (Exception x)
                    {
                        Console.WriteLine(x);
                    }
                }

                prev = cur;
                cur = cur._next;
            }
        }
        /// <summary>
        /// Returns the target of the WeakReference if an Exception occours in the trgt.Target comparer.
        /// </summary>
        /// <param name="wr">Weakreference which contains the target.</param>
        /// <returns>the target of the WeakReference or null if no target is set or an Exception occoures.</returns>
        private static object GetSafeTarget(WeakReference wr)
        {
            try
            {
                // Reading Target can throw InvalidOperationException; that case is treated as a
                // collected target.
                return wr?.Target;
            }
            catch (InvalidOperationException)
            {
                return null;
            }

        }
    }
}
