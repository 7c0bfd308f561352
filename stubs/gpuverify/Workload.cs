// Stand-in for the bundled GPU worker gpuverify.exe: the checked work. There is no GPU, so every
// "output" is produced on the CPU into host memory and then compared against an independently
// recomputed expectation, exactly once per value. The counts in the evidence are the counts of
// values this process really compared, and a mismatch is only reported when a comparison failed.
// GPUVERIFY_STANDIN_MISMATCH=1 flips one bit of the first memory pattern after it is written, so
// the following comparison detects one real mismatch.
namespace GpuVerifyStandIn;

/// <summary>Values compared by one piece of work, and how many of them did not match.</summary>
internal readonly record struct Checked(long ComputeWords, long MemoryWords, long Pixels, long FloatValues, long Errors, string? Pattern = null)
{
    public long Total => ComputeWords + MemoryWords + Pixels + FloatValues;
}

internal sealed class Workload
{
    public static readonly string[] PatternNames = ["zero", "ones", "address-mix", "alternating-aa", "alternating-55", "inverse-mix"];
    private const int ChunkWords = 1 << 16, RetainedWords = 1 << 14, FrameSide = 128;
    private readonly uint[] memory, copy, retained, scratch = new uint[ChunkWords];
    private readonly uint seed;
    private bool injectPending;
    private long computeChunks, transferOffset;

    public Workload(long memoryBytes, uint seed, bool injectMismatch)
    {
        memory = new uint[memoryBytes / 4];
        copy = new uint[ChunkWords];
        retained = new uint[RetainedWords];
        this.seed = seed;
        injectPending = injectMismatch;
        for (var i = 0; i < retained.Length; i++) retained[i] = Mix(seed ^ 0x5EED, (uint)i);
    }

    public long MemoryBytes => memory.LongLength * 4;

    private static uint Mix(uint key, uint index)
    {
        // A 32-bit avalanche hash of (key, index): every output bit depends on every input bit.
        var x = index * 0x9E3779B1u ^ key;
        x ^= x >> 16; x *= 0x7FEB352Du; x ^= x >> 15; x *= 0x846CA68Bu; x ^= x >> 16;
        return x;
    }

    private static uint PatternWord(int pattern, uint key, int index) => pattern switch
    {
        0 => 0u,
        1 => uint.MaxValue,
        2 => (uint)index * 0x9E3779B1u ^ key,
        3 => 0xAAAAAAAAu,
        4 => 0x55555555u,
        _ => ~((uint)index * 0x9E3779B1u ^ key),
    };

    /// <summary>Integer compute: one chunk of hashed words written, then each one recomputed and compared.</summary>
    public Checked Compute()
    {
        var key = seed + (uint)computeChunks++;
        for (var i = 0; i < scratch.Length; i++) scratch[i] = Mix(key, (uint)i);
        long errors = 0;
        for (var i = 0; i < scratch.Length; i++) if (scratch[i] != Mix(key, (uint)i)) errors++;
        return new(scratch.Length, 0, 0, 0, errors);
    }

    /// <summary>One memory pattern over the whole allocated buffer, written and then read back.</summary>
    public Checked Pattern(int index)
    {
        var pattern = index % PatternNames.Length;
        var key = seed ^ (uint)index;
        for (var i = 0; i < memory.Length; i++) memory[i] = PatternWord(pattern, key, i);
        if (injectPending)
        {
            // The requested fault: one bit of one word changes between the write and the read-back.
            injectPending = false;
            memory[(int)(Mix(key, 7) % (uint)memory.Length)] ^= 1u << (int)(key % 32);
        }
        long errors = 0;
        for (var i = 0; i < memory.Length; i++) if (memory[i] != PatternWord(pattern, key, i)) errors++;
        return new(0, memory.Length, 0, 0, errors, PatternNames[pattern]);
    }

    /// <summary>Re-reads the buffer written when the run started; it must be unchanged.</summary>
    public Checked Retained()
    {
        long errors = 0;
        for (var i = 0; i < retained.Length; i++) if (retained[i] != Mix(seed ^ 0x5EED, (uint)i)) errors++;
        return new(0, retained.Length, 0, 0, errors);
    }

    /// <summary>Copies a slice of the allocated buffer and compares the copy with the source.</summary>
    public Checked Transfer()
    {
        var words = Math.Min(copy.Length, memory.Length);
        var start = (int)(transferOffset % Math.Max(1, memory.Length - words + 1));
        transferOffset += words;
        Array.Copy(memory, start, copy, 0, words);
        long errors = 0;
        for (var i = 0; i < words; i++) if (copy[i] != memory[start + i]) errors++;
        return new(0, words, 0, 0, errors);
    }

    /// <summary>
    /// A minimal graphics frame: a rotating triangle rasterized with integer edge functions into an
    /// RGBA frame, then every pixel compared with a point-in-triangle test done in double precision.
    /// </summary>
    public Checked Frame(int frame)
    {
        var angle = frame * 0.1 + (seed % 360) * Math.PI / 180;
        var vertices = Enumerable.Range(0, 3).Select(k => (
            X: (long)Math.Round(64 + 50 * Math.Cos(angle + k * 2 * Math.PI / 3)),
            Y: (long)Math.Round(64 + 50 * Math.Sin(angle + k * 2 * Math.PI / 3)))).ToArray();
        var pixels = new uint[FrameSide * FrameSide];
        static long Edge((long X, long Y) a, (long X, long Y) b, long x, long y) => (b.X - a.X) * (y - a.Y) - (b.Y - a.Y) * (x - a.X);
        uint Color(int x, int y) => 0xFF000000u | (uint)(x * 2) << 16 | (uint)(y * 2) << 8 | (uint)(frame & 0xFF);
        for (var y = 0; y < FrameSide; y++)
            for (var x = 0; x < FrameSide; x++)
            {
                long e0 = Edge(vertices[0], vertices[1], x, y), e1 = Edge(vertices[1], vertices[2], x, y), e2 = Edge(vertices[2], vertices[0], x, y);
                var inside = (e0 >= 0 && e1 >= 0 && e2 >= 0) || (e0 <= 0 && e1 <= 0 && e2 <= 0);
                pixels[y * FrameSide + x] = inside ? Color(x, y) : 0xFF000000u;
            }
        long errors = 0;
        for (var y = 0; y < FrameSide; y++)
            for (var x = 0; x < FrameSide; x++)
            {
                // Same triangle through signed areas in double precision (exact for these small integers).
                double Area((long X, long Y) a, (long X, long Y) b) => (double)(b.X - a.X) * (y - a.Y) - (double)(b.Y - a.Y) * (x - a.X);
                double a0 = Area(vertices[0], vertices[1]), a1 = Area(vertices[1], vertices[2]), a2 = Area(vertices[2], vertices[0]);
                var inside = Math.Min(a0, Math.Min(a1, a2)) >= 0 || Math.Max(a0, Math.Max(a1, a2)) <= 0;
                if (pixels[y * FrameSide + x] != (inside ? Color(x, y) : 0xFF000000u)) errors++;
            }
        return new(0, 0, pixels.Length, 0, errors);
    }

    /// <summary>
    /// FP32 outputs: a*b+c over dyadic values whose results are exact in single precision, each
    /// compared with the exact integer arithmetic result.
    /// </summary>
    public Checked Fp32()
    {
        var key = seed + (uint)computeChunks++;
        const int count = 1 << 14;
        long errors = 0;
        for (var i = 0; i < count; i++)
        {
            var bits = Mix(key, (uint)i);
            int a = (int)(bits & 0x7FF) - 1024, b = (int)(bits >> 11 & 0x7FF) - 1024, c = (int)(bits >> 22 & 0x3FF) - 512;
            // a/64 * b/64 + c/16: every product and sum fits in 24 bits of mantissa.
            var single = (float)a / 64f * ((float)b / 64f) + (float)c / 16f;
            long exactTimes4096 = (long)a * b + (long)c * 256;
            if ((double)single * 4096 != exactTimes4096) errors++;
        }
        return new(0, 0, 0, count, errors);
    }
}
