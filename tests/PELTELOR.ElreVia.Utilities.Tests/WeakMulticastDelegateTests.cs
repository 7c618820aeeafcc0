/*
 * Tests WeakMulticastDelegate: building lists with Combine, CombineUnique and Remove, the order of
 * invocation, static handlers, targets reclaimed by the garbage collector, and how Invoke and
 * InvokeSafe differ when a handler throws. Each Listener appends "name:value" to a shared list, so
 * one assertion checks both which handlers ran and in what order. Every static Combine and Remove
 * call returns the list to use from then on, so each result is assigned back to the variable.
 * Starting from null, the first Combine creates the list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace PELTELOR.ElreVia.Utilities.Tests
{
    public class WeakMulticastDelegateTests
    {
        private class Listener
        {
            private readonly List<string> _calls;
            private readonly string _name;

            public Listener(List<string> calls, string name)
            {
                _calls = calls;
                _name = name;
            }

            /// <summary>
            /// The record format "name:value" lets assertions check both the handler and the
            /// argument it received.
            /// </summary>
            public void OnEvent(string value) { _calls.Add(_name + ":" + value); }
            /// <summary>
            /// Throws without recording anything, so it never adds to the call list.
            /// </summary>
            public void Throw(string value) { throw new InvalidOperationException(_name); }
        }

        /// <summary>
        /// This is static because OnStaticEvent is a static handler with no instance to record
        /// into.
        /// </summary>
        private static readonly List<string> StaticCalls = new List<string>();
        private static void OnStaticEvent(string value) { StaticCalls.Add("static:" + value); }

        [Fact]
        public void CombineRemoveAndInvoke()
        {
            var calls = new List<string>();
            var a = new Listener(calls, "a");
            var b = new Listener(calls, "b");
            var c = new Listener(calls, "c");
            WeakMulticastDelegate dlgt = null;
            dlgt = WeakMulticastDelegate.Combine(dlgt, new Action<string>(a.OnEvent));
            dlgt = WeakMulticastDelegate.Combine(dlgt, new Action<string>(b.OnEvent));
            // c is not yet in the list, so CombineUnique adds it just as Combine would.
            dlgt = WeakMulticastDelegate.CombineUnique(dlgt, new Action<string>(c.OnEvent));

            dlgt.Invoke("1");
            // The head runs first, then the newest entries before the older ones.
            Assert.Equal(new[] { "a:1", "c:1", "b:1" }, calls);

            calls.Clear();
            // Removal uses a fresh Action over the same target and method, so entries are matched
            // by target and method rather than by delegate identity.
            dlgt = WeakMulticastDelegate.Remove(dlgt, new Action<string>(c.OnEvent));
            dlgt.Invoke("2");
            Assert.Equal(new[] { "a:2", "b:2" }, calls);

            calls.Clear();
            // Removing the head still leaves b callable through the returned list.
            dlgt = WeakMulticastDelegate.Remove(dlgt, new Action<string>(a.OnEvent));
            dlgt.Invoke("3");
            Assert.Equal(new[] { "b:3" }, calls);
            // Keeps a and c reachable up to here, so their missing calls come only from Remove and
            // not from collection of their weakly held targets.
            GC.KeepAlive(a);
            GC.KeepAlive(c);
        }

        [Fact]
        public void StaticHandlersAreInvokedAndRemoved()
        {
            // The static list persists across tests in the process, so it is cleared before use.
            StaticCalls.Clear();
            var calls = new List<string>();
            var a = new Listener(calls, "a");
            var dlgt = WeakMulticastDelegate.Combine(null, new Action<string>(OnStaticEvent));
            dlgt = WeakMulticastDelegate.Combine(dlgt, new Action<string>(a.OnEvent));

            dlgt.Invoke("1");
            Assert.Equal(new[] { "static:1" }, StaticCalls);

            dlgt = WeakMulticastDelegate.Remove(dlgt, new Action<string>(OnStaticEvent));
            dlgt.Invoke("2");
            Assert.Equal(new[] { "static:1" }, StaticCalls);
            // a saw both calls, so removing the static handler left the instance handler in place.
            Assert.Equal(new[] { "a:1", "a:2" }, calls);
        }

        [Fact]
        public void CollectedTargetIsSkipped()
        {
            var calls = new List<string>();
            var head = new Listener(calls, "head");
            // The local variable keeps head alive across the collections below.
            var dlgt = new WeakMulticastDelegate(new Action<string>(head.OnEvent));
            // The listener is created on another thread, so no stack slot keeps it alive.
            var thread = new Thread(() => WeakMulticastDelegate.Combine(dlgt, new Action<string>(new Listener(calls, "gone").OnEvent)));
            thread.Start();
            thread.Join();
            // Collect, run finalizers, then collect again, so the "gone" listener is reclaimed
            // before the list is invoked.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            dlgt.Invoke("1");
            dlgt.InvokeSafe("2");

            // Neither Invoke nor InvokeSafe calls or fails on the reclaimed entry; only head runs.
            Assert.Equal(new[] { "head:1", "head:2" }, calls);
        }

        [Fact]
        public void InvokeStopsAtFirstThrowingHandlerAndInvokeSafeGoesOn()
        {
            var calls = new List<string>();
            var thrower = new Listener(calls, "thrower");
            var a = new Listener(calls, "a");
            var dlgt = new WeakMulticastDelegate(new Action<string>(thrower.Throw));
            dlgt = WeakMulticastDelegate.Combine(dlgt, new Action<string>(a.OnEvent));

            // The thrower is the head, so its exception escapes Invoke before a runs, leaving
            // calls empty.
            var ex = Assert.Throws<InvalidOperationException>(() => dlgt.Invoke("1"));
            Assert.Equal("thrower", ex.Message);
            Assert.Empty(calls);

            // InvokeSafe swallows the thrower's exception and goes on to call a.
            dlgt.InvokeSafe("2");
            Assert.Equal(new[] { "a:2" }, calls);
        }

        [Fact]
        public void NullArguments()
        {
            // The constructor rejects a null delegate, while Combine and Remove return null when
            // both the list and the handler are null.
            Assert.Throws<ArgumentNullException>(() => new WeakMulticastDelegate(null));
            Assert.Null(WeakMulticastDelegate.Combine(null, null));
            Assert.Null(WeakMulticastDelegate.Remove(null, new Action(() => { })));

            // A null delegate leaves an existing list as it is.
            var dlgt = new WeakMulticastDelegate(new Action(() => { }));
            Assert.Same(dlgt, WeakMulticastDelegate.Combine(dlgt, null));
            Assert.Same(dlgt, WeakMulticastDelegate.CombineUnique(dlgt, null));
            Assert.Same(dlgt, WeakMulticastDelegate.Remove(dlgt, null));
        }
    }
}
