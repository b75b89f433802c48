/*
 * A version stamp made of a counter and a random number, with the text form "sequence,random" in
 * invariant culture. Next raises the counter by one and draws a new random number, so two writers
 * starting from the same stamp still get different stamps. Equality needs both parts, while
 * TimestampedValueCacheManager orders versions by Sequence alone.
 */
using System;
using System.Globalization;

namespace Shared.Storage
{
    public class RandomSequence : IEquatable<RandomSequence>
    {
        public int Sequence { get; }
        public int RandomValue { get; }

        public RandomSequence(int sequence, int randomValue)
        {
            Sequence = sequence;
            RandomValue = randomValue;
        }

        public static RandomSequence CreateNew()
        {
            // A new stamp starts its counter at 1.
            return new RandomSequence(1, Random.Shared.Next());
        }

        /// <summary>
        /// Null text gives null; text without a comma or with a non-numeric part throws.
        /// </summary>
        public static RandomSequence Parse(string value)
        {
            if (value == null)
            {
                return null;
            }
            var parts = value.Split(',');
            return new RandomSequence(int.Parse(parts[0], CultureInfo.InvariantCulture), int.Parse(parts[1], CultureInfo.InvariantCulture));
        }

        public string Format()
        {
            return Sequence.ToString(CultureInfo.InvariantCulture) + "," + RandomValue.ToString(CultureInfo.InvariantCulture);
        }

        public bool Equals(RandomSequence other)
        {
            return other != null && Sequence == other.Sequence && RandomValue == other.RandomValue;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as RandomSequence);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Sequence, RandomValue);
        }

        public override string ToString()
        {
            return Format();
        }
    }

    public static class RandomSequenceExtensions
    {
        public static RandomSequence Next(this RandomSequence sequence)
        {
            // Null input starts a new stamp; for example (4, r) becomes (5, r') with a fresh
            // random number.
            return sequence == null ? RandomSequence.CreateNew() : new RandomSequence(sequence.Sequence + 1, Random.Shared.Next());
        }
    }
}
