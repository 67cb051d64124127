namespace LanraVia.Core;

/// <summary>Small deterministic PRNG.</summary>
internal sealed class SplitMix64
{
    private ulong state;

    public SplitMix64(ulong seed) => this.state = seed;

    public ulong NextUInt64()
    {
        this.state += 0x9E3779B97F4A7C15;
        ulong z = this.state;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
        return z ^ (z >> 31);
    }

    /// <summary>Unbiased integer in [low, high] inclusive.</summary>
    public int Next(int low, int high)
    {
        // The difference is taken in long and the span in ulong, so the full int range fits: low =
        // int.MinValue, high = int.MaxValue gives 2^32 without overflow. Requires high >= low.
        ulong span = (ulong)((long)high - low) + 1;
        return low + (int)this.NextBelow(span);
    }

    private ulong NextBelow(ulong upperBound)
    {
        // Lemire's nearly-divisionless technique.
        ulong value = Math.BigMul(this.NextUInt64(), upperBound, out ulong low);
        // Rejection is needed only when the low half falls below the bound, so most draws skip the
        // modulo entirely.
        if (low < upperBound)
        {
            // 2^64 mod upperBound, computed as unsigned wraparound; low halves below this are the
            // biased surplus and are redrawn.
            ulong threshold = (ulong)(0 - upperBound) % upperBound;
            while (low < threshold)
            {
                value = Math.BigMul(this.NextUInt64(), upperBound, out low);
            }
        }

        return value;
    }

    /// <summary>Double in [0, 1).</summary>
    public double NextUnitDouble() => (this.NextUInt64() & 0x1FFFFFFFFFFFFF) * (1.0 / 9007199254740992.0);
}
