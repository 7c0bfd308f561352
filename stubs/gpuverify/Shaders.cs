// Stand-in for the bundled GPU worker gpuverify.exe: the shader files of the session-bound Standard
// evidence. There is no GPU, so nothing is compiled or dispatched; each file is the WGSL form of a
// check that Workload computes on the CPU and compares with an independently recomputed value
// (same hash constants, patterns, triangle and dyadic arithmetic), so a reader of the evidence sees
// exactly what was computed. They are written into the run's folder and listed in SHA256SUMS.
namespace GpuVerifyStandIn;

internal static class Shaders
{
    private const string MixFunction = """
        // 32-bit avalanche hash of (key, index), as Workload.Mix.
        fn mix_word(key: u32, index: u32) -> u32 {
          var x = (index * 0x9E3779B1u) ^ key;
          x = x ^ (x >> 16u);
          x = x * 0x7FEB352Du;
          x = x ^ (x >> 15u);
          x = x * 0x846CA68Bu;
          x = x ^ (x >> 16u);
          return x;
        }
        """;

    /// <summary>Integer compute (Work.Compute): one chunk of hashed words; the host recomputes each word.</summary>
    private const string Compute = $$"""
        // compute.wgsl: checked integer compute. Each invocation writes mix_word(key, index);
        // every word is then compared with the same hash recomputed independently.
        struct Params { key: u32, count: u32 }

        @group(0) @binding(0) var<uniform> params: Params;
        @group(0) @binding(1) var<storage, read_write> words: array<u32>;

        {{MixFunction}}

        @compute @workgroup_size(64)
        fn main(@builtin(global_invocation_id) id: vec3<u32>) {
          if (id.x < params.count) {
            words[id.x] = mix_word(params.key, id.x);
          }
        }

        """;

    /// <summary>FP32 outputs (Work.Fp32): a/64 * b/64 + c/16 over dyadic values, exact in single precision.</summary>
    private const string Numeric = $$"""
        // standard-numeric.wgsl: FP32 outputs of a/64 * b/64 + c/16 with a, b in [-1024, 1023] and
        // c in [-512, 511] taken from mix_word(key, index). Every product and sum fits in 24 bits of
        // mantissa, so each output times 4096 must equal a*b + 256*c exactly.
        struct Params { key: u32, count: u32 }

        @group(0) @binding(0) var<uniform> params: Params;
        @group(0) @binding(1) var<storage, read_write> values: array<f32>;

        {{MixFunction}}

        @compute @workgroup_size(64)
        fn main(@builtin(global_invocation_id) id: vec3<u32>) {
          if (id.x >= params.count) {
            return;
          }
          let bits = mix_word(params.key, id.x);
          let a = i32(bits & 0x7FFu) - 1024;
          let b = i32((bits >> 11u) & 0x7FFu) - 1024;
          let c = i32((bits >> 22u) & 0x3FFu) - 512;
          values[id.x] = f32(a) / 64.0 * (f32(b) / 64.0) + f32(c) / 16.0;
        }

        """;

    /// <summary>Minimal graphics (Work.Frame): a rotating triangle; every pixel checked by a point-in-triangle test.</summary>
    private const string Render = """
        // standard-render.wgsl: one triangle on a 128x128 frame, vertices at 64 + 50*(cos, sin) of
        // angle + k*2pi/3 rounded to whole pixels. Covered pixels are (x*2, y*2, frame & 255, 255),
        // the rest opaque black; every pixel is compared with a point-in-triangle test.
        struct Frame {
          vertices: array<vec4<f32>, 3>,
          side: f32,
          index: u32,
        }

        @group(0) @binding(0) var<uniform> frame: Frame;

        @vertex
        fn vs_main(@builtin(vertex_index) vertex: u32) -> @builtin(position) vec4<f32> {
          let p = frame.vertices[vertex].xy;
          return vec4<f32>(p.x / frame.side * 2.0 - 1.0, 1.0 - p.y / frame.side * 2.0, 0.0, 1.0);
        }

        @fragment
        fn fs_main(@builtin(position) position: vec4<f32>) -> @location(0) vec4<f32> {
          let x = u32(position.x);
          let y = u32(position.y);
          return vec4<f32>(f32(x * 2u) / 255.0, f32(y * 2u) / 255.0, f32(frame.index & 255u) / 255.0, 1.0);
        }

        """;

    /// <summary>Allocated memory (Work.Patterns): six patterns over the whole buffer, written then read back.</summary>
    private const string Memory = """
        // strong-memory.wgsl: memory patterns zero, ones, address-mix, alternating-aa,
        // alternating-55 and inverse-mix over the whole allocation. fill_pattern writes every word,
        // verify_pattern reads every word back and counts each one that differs.
        struct Params { pattern: u32, key: u32, count: u32 }

        @group(0) @binding(0) var<uniform> params: Params;
        @group(0) @binding(1) var<storage, read_write> memory: array<u32>;
        @group(0) @binding(2) var<storage, read_write> mismatches: atomic<u32>;

        fn pattern_word(pattern: u32, key: u32, index: u32) -> u32 {
          switch pattern {
            case 0u: { return 0u; }
            case 1u: { return 0xFFFFFFFFu; }
            case 2u: { return (index * 0x9E3779B1u) ^ key; }
            case 3u: { return 0xAAAAAAAAu; }
            case 4u: { return 0x55555555u; }
            default: { return ~((index * 0x9E3779B1u) ^ key); }
          }
        }

        @compute @workgroup_size(64)
        fn fill_pattern(@builtin(global_invocation_id) id: vec3<u32>) {
          if (id.x < params.count) {
            memory[id.x] = pattern_word(params.pattern, params.key, id.x);
          }
        }

        @compute @workgroup_size(64)
        fn verify_pattern(@builtin(global_invocation_id) id: vec3<u32>) {
          if (id.x < params.count && memory[id.x] != pattern_word(params.pattern, params.key, id.x)) {
            atomicAdd(&mismatches, 1u);
          }
        }

        """;

    /// <summary>The load cycles: retained-buffer observation in idle and recovery, and the interleaved mixed stage.</summary>
    private const string Sustained = $$"""
        // sustained.wgsl: the load cycles. The retained buffer is written once when the run starts
        // (mix_word(seed ^ 0x5EED, index)) and re-read during idle and recovery; mixed_interleaved
        // alternates a compute chunk (compute.wgsl) with a memory pattern (strong-memory.wgsl).
        struct Params { seed: u32, count: u32 }

        @group(0) @binding(0) var<uniform> params: Params;
        @group(0) @binding(1) var<storage, read_write> retained: array<u32>;
        @group(0) @binding(2) var<storage, read_write> mismatches: atomic<u32>;

        {{MixFunction}}

        @compute @workgroup_size(64)
        fn retain(@builtin(global_invocation_id) id: vec3<u32>) {
          if (id.x < params.count) {
            retained[id.x] = mix_word(params.seed ^ 0x5EEDu, id.x);
          }
        }

        @compute @workgroup_size(64)
        fn observe(@builtin(global_invocation_id) id: vec3<u32>) {
          if (id.x < params.count && retained[id.x] != mix_word(params.seed ^ 0x5EEDu, id.x)) {
            atomicAdd(&mismatches, 1u);
          }
        }

        """;

    /// <summary>The five shader files, by file name, with LF line ends.</summary>
    public static IReadOnlyDictionary<string, string> Files { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["compute.wgsl"] = Lf(Compute),
        ["standard-numeric.wgsl"] = Lf(Numeric),
        ["standard-render.wgsl"] = Lf(Render),
        ["strong-memory.wgsl"] = Lf(Memory),
        ["sustained.wgsl"] = Lf(Sustained),
    };

    private static string Lf(string text) => text.Replace("\r\n", "\n");
}
