/*
 * Queues the events of one type that pass a filter: a test subscribes Handler and takes matches in
 * arrival order. Next waits up to 30 seconds and fails the test otherwise, while Any polls with a
 * given wait. Tests of the assembly run one at a time.
 */
using System;
using System.Collections.Concurrent;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NGCommRSM.Tests
{
    /// <summary>
    /// Receives the events of one kind that pass the filter, for a test to take them in order
    /// </summary>
    internal sealed class Events<T>
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        private readonly BlockingCollection<T> received = new BlockingCollection<T>();
        private readonly Func<T, bool> filter;

        public Events(Func<T, bool> filter)
        {
            this.filter = filter;
        }

        public void Handler(object sender, T e)
        {
            if (filter(e))
            {
                received.Add(e);
            }
        }

        public T Next()
        {
            T e;
            Assert.True(received.TryTake(out e, Timeout), "no " + typeof(T).Name + " within " + Timeout);
            return e;
        }

        /// <summary>
        /// A zero wait takes only what is already queued, without blocking.
        /// </summary>
        public bool Any(TimeSpan wait, out T e)
        {
            return received.TryTake(out e, wait);
        }
    }
}
