/*
 * A pair of RandomSequence bounds compared by value: two ranges are equal when each pair of bounds
 * is equal or both null, since the static Equals handles nulls. Its text form is "from - to",
 * where a null bound prints as empty text.
 */
using System;

namespace Shared.Storage
{
    /// <summary>An inclusive range of random sequences.</summary>
    public class RandomSequenceRange : IEquatable<RandomSequenceRange>
    {
        public RandomSequence From { get; }
        public RandomSequence To { get; }

        public RandomSequenceRange(RandomSequence from, RandomSequence to)
        {
            From = from;
            To = to;
        }

        public bool Equals(RandomSequenceRange other)
        {
            return other != null && Equals(From, other.From) && Equals(To, other.To);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as RandomSequenceRange);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(From, To);
        }

        public override string ToString()
        {
            return From + " - " + To;
        }
    }
}
