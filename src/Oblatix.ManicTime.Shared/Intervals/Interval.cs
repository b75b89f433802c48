namespace Oblatix.ManicTime.Shared.Intervals
{
    public class Interval<T>
    {
        public T Start { get; }
        public T End { get; }

        public Interval(T start, T end)
        {
            Start = start;
            End = end;
        }
    }
}
