namespace Hcc.Module.Rtty;

/// <summary>
/// Smoothed power spectrum of the audio for automatic frequency control.
/// A slow and a fast average are updated every half window; a tone pair is
/// scored against the mean of three noise windows placed between and
/// outside the two tones.
/// </summary>
public sealed class RttyAfc
{
    /// <summary>Sample rate this window is built for.</summary>
    public const int Rate = 8000;
    /// <summary>
    /// Hop is half the window, so each spectrum overlaps the previous one by 1024 samples.
    /// </summary>
    const int N = 2048, Hop = N / 2;
    /// <summary>
    /// Bin spacing is 8000/2048, about 3.906 Hz, so a 170 Hz shift spans about 43.5 bins.
    /// </summary>
    const double Df = (double)Rate / N;

    readonly float[] ring = new float[N], window = new float[N];
    readonly double[] re = new double[N], im = new double[N];
    readonly double[] slow = new double[Bins], fast = new double[Bins];
    /// <summary>
    /// Prefix sums have one extra slot; the mean of bins a..b is (sum[b+1]-sum[a])/(b-a+1).
    /// </summary>
    readonly double[] slowSum = new double[Bins + 1], fastSum = new double[Bins + 1];
    int pos, fill, since;
    bool primed;

    const int Bins = N / 2 + 1;

    public RttyAfc()
    {
        for (int i = 0; i < N; i++)
            window[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / N));
    }

    public void Reset()
    {
        fill = 0; since = 0; primed = false;
        Array.Clear(slow); Array.Clear(fast);
        Array.Clear(slowSum); Array.Clear(fastSum);
    }

    /// <summary>One audio sample; true on the hops when a new spectrum is ready.</summary>
    public bool Push(float y)
    {
        ring[pos] = y;
        // The mask wraps only because N is a power of two.
        pos = (pos + 1) & (N - 1);
        if (fill < N) fill++;
        // No spectrum is made until the ring holds a full window; after that, one is made every
        // 1024 samples.
        if (++since < Hop || fill < N) return false;
        since = 0;

        // Reading from pos puts the oldest sample first, so the window lines up with time order.
        for (int i = 0; i < N; i++) { re[i] = ring[(pos + i) & (N - 1)] * window[i]; im[i] = 0; }
        Fft(re, im);

        for (int b = 0; b < Bins; b++)
        {
            double p = re[b] * re[b] + im[b] * im[b];
            // The first spectrum seeds both averages directly, so they do not rise from zero.
            slow[b] = primed ? slow[b] + .35 * (p - slow[b]) : p;
            fast[b] = primed ? fast[b] + .6 * (p - fast[b]) : p;
            slowSum[b + 1] = slowSum[b] + slow[b];
            fastSum[b + 1] = fastSum[b] + fast[b];
        }
        primed = true;
        return true;
    }

    // -- transform ------------------------------------------------------

    static void Fft(double[] re, double[] im)
    {
        int n = re.Length;
        // Bit-reversal permutation; the butterflies below need n to be a power of two.
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }
        for (int len = 2; len <= n; len <<= 1)
        {
            (double s, double c) = Math.SinCos(-2 * Math.PI / len);
            for (int i = 0; i < n; i += len)
            {
                double wr = 1, wi = 0;
                for (int k = 0; k < len / 2; k++)
                {
                    int u = i + k, v = u + len / 2;
                    double xr = re[v] * wr - im[v] * wi, xi = re[v] * wi + im[v] * wr;
                    re[v] = re[u] - xr; im[v] = im[u] - xi;
                    re[u] += xr; im[u] += xi;
                    double t = wr * c - wi * s; wi = wr * s + wi * c; wr = t;
                }
            }
        }
    }

    // -- scoring --------------------------------------------------------

    static double Band(double[] sum, double hz, double half)
    {
        // Bins are clamped to 1..1024, so DC is never used; a band is always at least one bin
        // wide.
        int a = Math.Clamp((int)Math.Round((hz - half) / Df), 1, Hop);
        int b = Math.Clamp((int)Math.Round((hz + half) / Df), a, Hop);
        return (sum[b + 1] - sum[a]) / (b - a + 1);
    }

    static double Floor(double[] sum, double lowHz, double shift)
    {
        // The noise windows are the midpoint between the tones and 55 Hz outside each tone.
        return (Band(sum, lowHz + shift / 2, 15) + Band(sum, lowHz - 55, 12) + Band(sum, lowHz + shift + 55, 12)) / 3;
    }

    /// <summary>Conditioned ratio of the pair at <paramref name="lowHz"/>: how far
    /// above the local noise floor the two tones are. Near 1 is nothing there.</summary>
    public double Presence(double lowHz, double shift, bool fast = true)
    {
        if (!primed) return 0;
        double[] s = fast ? fastSum : slowSum;
        double floor = Floor(s, lowHz, shift); if (floor <= 0) return 0;
        return (Band(s, lowHz, 12) + Band(s, lowHz + shift, 12)) / (2 * floor);
    }

    /// <summary>Best pair within ±<paramref name="range"/> of the nominal.</summary>
    public (double LowHz, double Presence) Best(double nominalLow, double shift, double range)
    {
        if (!primed) return (nominalLow, 0);
        double bestScore = 0, bestLow = nominalLow, bestPresence = 0;
        // The candidate low tone steps by one bin; the .01 lets the upper edge survive rounding.
        for (double c = nominalLow - range; c <= nominalLow + range + .01; c += Df)
        {
            double m = Band(slowSum, c, 12), s = Band(slowSum, c + shift, 12);
            if (m + s <= bestScore) continue;
            double floor = Floor(slowSum, c, shift);
            // Each tone must be at least twice the floor on its own, so a single strong carrier is
            // not taken as a pair.
            if (floor <= 0 || m < 2 * floor || s < 2 * floor) continue;
            bestScore = m + s; bestLow = c; bestPresence = (m + s) / (2 * floor);
        }
        if (bestPresence <= 0) return (nominalLow, 0);

        // Sub-bin refinement by power-weighted centroid over the winning pair,
        // within ±5 bins so stray energy elsewhere can't drag it.
        double floor0 = Floor(slowSum, bestLow, shift);
        double num = 0, den = 0;
        foreach (double center in new[] { bestLow, bestLow + shift })
        {
            int k0 = (int)Math.Round(center / Df);
            for (int k = Math.Max(1, k0 - 5); k <= Math.Min(Hop, k0 + 5); k++)
            {
                // Only power above the floor pulls the centroid. An offset of +1 bin at equal
                // weight on both tones moves the result by about half a bin.
                double w = Math.Max(0, slow[k] - floor0);
                num += w * (k * Df - center); den += w;
            }
        }
        return (den > 0 ? bestLow + num / den : bestLow, bestPresence);
    }
}
