/*
 * Models ranges over comparable values as a single value, an inclusive interval, an empty range,
 * or a union of intervals. Overlap tests use double dispatch: an interval passes itself to the
 * other range's OverlapsInternal, so each range type only needs to test itself against an
 * interval. A union answers every query by asking its member intervals. Text forms are built with
 * the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PELTELOR.ElreVia.Utilities.RangeMatch
{
    public abstract class AbstractRange<T> where T : IComparable<T>
    {
        public abstract bool Contains(T value);
        public abstract bool Overlaps(AbstractRange<T> otherRange);
        /// <summary>
        /// Second half of the double dispatch: the receiver tests itself against an interval whose
        /// type is already known.
        /// </summary>
        internal abstract bool OverlapsInternal(IntervalRange<T> otherInterval);
        public abstract override string ToString();
    }

    public sealed class SingleValueRange<T> : AbstractRange<T> where T : IComparable<T>
    {
        public T Value { get; private set; }

        public SingleValueRange(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Equality is judged by CompareTo returning 0, not by Equals.
        /// </summary>
        public override bool Contains(T value) { return value.CompareTo(Value) == 0; }
        /// <summary>
        /// A single value overlaps another range exactly when that range contains it, so no
        /// dispatch is needed.
        /// </summary>
        public override bool Overlaps(AbstractRange<T> otherRange) { return otherRange.Contains(Value); }
        internal override bool OverlapsInternal(IntervalRange<T> otherInterval) { return otherInterval.Contains(Value); }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "[{0}]", Value); }
    }

    public sealed class IntervalRange<T> : AbstractRange<T> where T : IComparable<T>
    {
        public T Lower { get; private set; }
        public T Upper { get; private set; }

        public IntervalRange(T lower, T upper)
        {
            // Only inverted bounds are rejected; equal bounds are allowed, so [5,5] contains only
            // 5.
            if (lower.CompareTo(upper) > 0)
                throw new ArgumentOutOfRangeException("lower", lower, "Must be smaller or equal than " + upper);

            Lower       = lower;
            Upper       = upper;
        }

        /// <summary>
        /// Both ends are inclusive: [1,3] contains 1 and 3.
        /// </summary>
        public override bool Contains(T value) { return value.CompareTo(Lower) >= 0 && value.CompareTo(Upper) <= 0; }

        /// <summary>
        /// Hands this interval to the other range so that range's own type chooses the test.
        /// </summary>
        public override bool Overlaps(AbstractRange<T> otherRange) { return otherRange.OverlapsInternal(this); }
        internal override bool OverlapsInternal(IntervalRange<T> otherInterval)
        {
            // Two closed intervals overlap when one contains an endpoint of the other. [1,5] and
            // [2,3] overlap because [1,5] contains 3; [1,2] and [2,4] overlap because they share
            // 2; [1,2] and [3,4] do not.
            return Contains(otherInterval.Upper) || Contains(otherInterval.Lower) ||
                   otherInterval.Contains(Upper) || otherInterval.Contains(Lower);
        }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "[{0},{1}]", Lower, Upper); }
    }

    public sealed class EmptyRange<T> : AbstractRange<T> where T : IComparable<T>
    {
        public override bool Contains(T value) { return false;}
        /// <summary>
        /// An empty range overlaps nothing, including when another range dispatches to it.
        /// </summary>
        public override bool Overlaps(AbstractRange<T> otherRange) { return false; }
        internal override bool OverlapsInternal(IntervalRange<T> otherInterval) { return false; }
        public override string ToString() { return "[]"; }
    }

    public sealed class MultiIntervalRange<T> : AbstractRange<T>, IEnumerable<IntervalRange<T>> where T : IComparable<T>
    {
        private readonly IntervalRange<T> [] _intervals;

        public MultiIntervalRange(params IntervalRange<T>[] intervals)
        {
            // Intervals are kept in the given order and are neither sorted nor merged, so they may
            // overlap each other.
            _intervals = intervals;
        }

        #region Overrides of AbstractRange

        /// <summary>
        /// With zero intervals, Any yields false, so an empty union behaves like EmptyRange.
        /// </summary>
        public override bool Contains(T value)        { return _intervals.Any(i => i.Contains(value)); }

        public IEnumerator<IntervalRange<T>> GetEnumerator() { return ((IEnumerable<IntervalRange<T>>)_intervals).GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return _intervals.GetEnumerator(); }

        public int Count { get { return _intervals.Length; }}

        public override bool Overlaps(AbstractRange<T> otherRange) { return _intervals.Any(i => i.Overlaps(otherRange)); }

        internal override bool OverlapsInternal(IntervalRange<T> otherInterval) { return _intervals.Any(i => i.OverlapsInternal(otherInterval)); }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append('{');
            foreach (IntervalRange<T> i in _intervals)
            {
                builder.Append(i.ToString());
                builder.Append(',');
            }

            // Each interval is followed by a comma, and the last comma becomes the closing brace,
            // giving "{[1,2],[4,5]}". With no intervals there is no comma, so the brace is
            // appended and the result is "{}".
            if (_intervals.Length == 0)
                builder.Append('}');
            else
                builder[builder.Length - 1] = '}';

            return builder.ToString();
        }


        #endregion
    }
}
