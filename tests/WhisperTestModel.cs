namespace Obritix.Tests;

// Writes the tiny synthetic ggml whisper model that ../shared/reference/whisper-test-model.py describes
// (whisper.cpp 1.8.5 layout): English vocab, one encoder and one decoder layer, one head, state 64, f16
// matrices. It decodes one audio-dependent token " w<id>" and then end-of-text. No model file is committed.
static class WhisperTestModel
{
    const int V = 51864, A = 1500, S = 64, T = 448, M = 80, EOT = 50256;

    public static string Write()
    {
        string path = Path.Combine(Path.GetTempPath(), "whisper-test-model-" + Environment.ProcessId + ".bin");
        using var f = new BinaryWriter(new BufferedStream(File.Create(path), 1 << 20));
        foreach (int v in new[] { 0x67676D6C, V, A, S, 1, 1, T, S, 1, 1, M, 1 }) f.Write(v);
        // Mel filters: one-hot, mel bin j is the power of FFT bin 2j+1.
        f.Write(M); f.Write(201);
        for (int j = 0; j < M; j++) for (int k = 0; k < 201; k++) f.Write(k == 2 * j + 1 ? 1f : 0f);
        // Vocab: text tokens only; " " must exist for suppress_blank.
        f.Write(EOT);
        for (int t = 0; t < EOT; t++)
        {
            byte[] w = System.Text.Encoding.ASCII.GetBytes(t == 220 ? " " : " w" + t);
            f.Write(w.Length); f.Write(w);
        }
        var tensors = new List<(string, int[])>
        {
            ("encoder.positional_embedding", [S, A]), ("encoder.conv1.weight", [3, M, S]), ("encoder.conv1.bias", [1, S]),
            ("encoder.conv2.weight", [3, S, S]), ("encoder.conv2.bias", [1, S]), ("encoder.ln_post.weight", [S]),
            ("encoder.ln_post.bias", [S]),
        };
        Attention(tensors, "encoder.blocks.0.attn"); Mlp(tensors, "encoder.blocks.0.");
        tensors.AddRange([("decoder.positional_embedding", [S, T]), ("decoder.token_embedding.weight", [S, V]),
            ("decoder.ln.weight", [S]), ("decoder.ln.bias", [S])]);
        Attention(tensors, "decoder.blocks.0.attn"); Attention(tensors, "decoder.blocks.0.cross_attn"); Mlp(tensors, "decoder.blocks.0.");
        ulong x = 42;
        foreach (var (name, ne) in tensors)
        {
            int n = ne.Aggregate(1, (a, b) => a * b);
            var a = new float[n];
            if (name == "decoder.ln.weight") for (int i = 1; i < S; i++) a[i] = 4f;
            else if (name == "decoder.ln.bias") a[0] = 1f;
            else if (name.EndsWith("ln.weight") || name.EndsWith("ln_post.weight")) Array.Fill(a, 1f);
            else
            {
                // 64-bit LCG (Knuth MMIX), top 24 bits -> uniform [-s, s).
                float s = name.Contains("cross_attn") ? 1f : 0.5f;
                for (int i = 0; i < n; i++)
                {
                    x = unchecked(x * 6364136223846793005UL + 1442695040888963407UL);
                    a[i] = (float)(((x >> 40) / 8388608.0 - 1.0) * s);
                }
            }
            // The end-of-text row makes EOT follow the first token.
            if (name == "decoder.token_embedding.weight") { Array.Clear(a, EOT * S, S); a[EOT * S] = 50f; }
            bool f16 = name.EndsWith(".weight") && ne.Length > 1;
            f.Write(ne.Length); f.Write(name.Length); f.Write(f16 ? 1 : 0);
            foreach (int d in ne) f.Write(d);
            f.Write(System.Text.Encoding.ASCII.GetBytes(name));
            foreach (float v in a) if (f16) f.Write((Half)v); else f.Write(v);
        }
        return path;
    }

    static void Attention(List<(string, int[])> t, string p) => t.AddRange([(p + "_ln.weight", [S]), (p + "_ln.bias", [S]),
        (p + ".query.weight", [S, S]), (p + ".query.bias", [S]), (p + ".key.weight", [S, S]), (p + ".value.weight", [S, S]),
        (p + ".value.bias", [S]), (p + ".out.weight", [S, S]), (p + ".out.bias", [S])]);

    static void Mlp(List<(string, int[])> t, string p) => t.AddRange([(p + "mlp_ln.weight", [S]), (p + "mlp_ln.bias", [S]),
        (p + "mlp.0.weight", [S, 4 * S]), (p + "mlp.0.bias", [4 * S]), (p + "mlp.2.weight", [4 * S, S]), (p + "mlp.2.bias", [S])]);
}
