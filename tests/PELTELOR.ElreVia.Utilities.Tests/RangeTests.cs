/*
 * Checks the RangeMatch types for a single value, a closed interval, the empty range and a set of
 * intervals: containment, overlap in both directions and text form. Bounds are inclusive at both
 * ends, reversed bounds are rejected, and an empty range or an empty set overlaps nothing, not
 * even the full int range.
 */
using System;
using PELTELOR.ElreVia.Utilities.RangeMatch;
using Xunit;

namespace PELTELOR.ElreVia.Utilities.Tests
{
    public class RangeTests
    {
        [Fact]
        public void RangesContainOverlapAndPrint()
        {
            var single = new SingleValueRange<int>(3);
            var interval = new IntervalRange<int>(1, 5);
            var empty = new EmptyRange<int>();
            // 1, 2, 4 and 5 are in; 3 falls in the gap.
            var multi = new MultiIntervalRange<int>(new IntervalRange<int>(1, 2), new IntervalRange<int>(4, 5));

            Assert.True(single.Contains(3));
            Assert.False(single.Contains(4));
            Assert.True(interval.Contains(1) && interval.Contains(5));
            Assert.False(interval.Contains(6));
            Assert.False(empty.Contains(0));
            Assert.True(multi.Contains(4));
            Assert.False(multi.Contains(3));

            Assert.True(single.Overlaps(interval));
            Assert.True(interval.Overlaps(single));
            // 3 lies in multi's gap, so neither direction overlaps.
            Assert.False(single.Overlaps(multi));
            Assert.False(multi.Overlaps(single));
            Assert.True(multi.Overlaps(new IntervalRange<int>(2, 3)));

            Assert.Equal("[3]", single.ToString());
            Assert.Equal("[1,5]", interval.ToString());
            Assert.Equal("[]", empty.ToString());
            Assert.Equal("{[1,2],[4,5]}", multi.ToString());
            // A set without intervals prints as empty braces.
            Assert.Equal("{}", new MultiIntervalRange<int>().ToString());
        }

        [Fact]
        public void IntervalsOverlapAtSharedEndpointAndWhenNested()
        {
            var interval = new IntervalRange<int>(1, 5);

            // Sharing only the endpoint 5 counts as overlap, since both bounds are closed.
            Assert.True(interval.Overlaps(new IntervalRange<int>(5, 9)));
            Assert.True(new IntervalRange<int>(5, 9).Overlaps(interval));
            Assert.True(interval.Overlaps(new IntervalRange<int>(2, 3)));
            Assert.True(new IntervalRange<int>(2, 3).Overlaps(interval));
            Assert.False(interval.Overlaps(new IntervalRange<int>(6, 9)));
            Assert.True(new IntervalRange<int>(4, 4).Contains(4));
        }

        [Fact]
        public void IntervalWithReversedBoundsThrows()
        {
            // A lower bound above the upper one is rejected when the range is built.
            Assert.Throws<ArgumentOutOfRangeException>(() => new IntervalRange<int>(5, 1));
        }

        [Fact]
        public void EmptyRangesOverlapNothing()
        {
            var empty = new EmptyRange<int>();

            // Even the full int range does not overlap an empty range.
            Assert.False(empty.Overlaps(new IntervalRange<int>(int.MinValue, int.MaxValue)));
            Assert.False(new IntervalRange<int>(int.MinValue, int.MaxValue).Overlaps(empty));
            Assert.False(empty.Overlaps(new EmptyRange<int>()));
            Assert.False(new MultiIntervalRange<int>().Overlaps(new IntervalRange<int>(1, 2)));
        }

        [Fact]
        public void MultiIntervalRangesOverlapThroughAnyInterval()
        {
            var multi = new MultiIntervalRange<int>(new IntervalRange<int>(1, 2), new IntervalRange<int>(8, 9));

            // [5,8] shares 8 with [8,9], so the sets overlap; [3,7] lies between 2 and 8 and
            // touches neither interval.
            Assert.True(new MultiIntervalRange<int>(new IntervalRange<int>(5, 8)).Overlaps(multi));
            Assert.False(new MultiIntervalRange<int>(new IntervalRange<int>(3, 7)).Overlaps(multi));
            // Count is the number of intervals in the set.
            Assert.Equal(2, multi.Count);
        }
    }
}
