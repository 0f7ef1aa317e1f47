/*
 * Thread-shared random integers and an integer clamp. Access to the single Random instance is
 * serialized by a lock because Random is not thread-safe.
 */
namespace JalteTix.AgentCore;

public static class CompatRandom
{
    private static readonly object Gate = new();
    private static readonly Random R = new();

    public static int Next(int minInclusive, int maxExclusive)
    {
        lock (Gate)
            return R.Next(minInclusive, maxExclusive);
    }
}

public static class CompatMath
{
    public static int Clamp(int value, int min, int max)
    {
        if (value < min)
            return min;
        if (value > max)
            return max;
        return value;
    }
}
