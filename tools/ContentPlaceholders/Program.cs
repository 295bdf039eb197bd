// Writes the game's placeholder content that no tool here can build, from the plain lists beside
// this file, into the content folder given as the only argument:
// - Effects/<name>.xnb: MonoGame effects (an XNB holding MGFX with GLSL shaders for DesktopGL),
//   declaring the parameters and techniques in effects.txt, with pass-through shaders;
// - Sounds/PixelBoarder.xgs, .xwb, .xsb: XACT banks with one silent wave and one cue per name in
//   cues.txt, each cue with the public cue variable Volume;
// - Songs/<name>.xnb for each name in songs.txt, all pointing at Songs/silence.ogg.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ContentPlaceholders
{
    static class Program
    {
        // Vertex shaders, in the GLSL that MonoGame's OpenGL backend runs: parameters live in the
        // uniform vec4 array vs_uniforms_vec4 (one constant buffer), where $Name stands for the first
        // vec4 of parameter Name (a Matrix takes four, one per column); MonoGame sets posFixup and
        // binds each attribute vs_vN by its usage (0 position, 1 colour, 2 texture coordinate).
        static readonly Dictionary<string, (string Main, byte[] Usages)> _VertexShaders = new Dictionary<string, (string, byte[])>
        {
            { "WorldViewProjectionColor", ("gl_Position = mul(mul(mul(vs_v0, $World), $View), $Projection); vFrontColor = vs_v1; vTexCoord0 = vs_v2;", new byte[] { 0, 1, 2 }) },
            { "WorldViewProjection", ("gl_Position = mul(mul(vs_v0, $World), $ViewProjection); vTexCoord0 = vs_v1;", new byte[] { 0, 2 }) },
            { "WorldViewProjectionOffset", ("gl_Position = mul(mul(vs_v0, $World), $ViewProjection); vTexCoord0 = vs_v1 + vec4(vs_uniforms_vec4[$TextureOffset].xy, 0.0, 0.0);", new byte[] { 0, 2 }) },
        };

        // Pixel shaders: ps_sN is sampler N. TextureMask blends by the mask's red channel.
        static readonly Dictionary<string, string> _PixelShaders = new Dictionary<string, string>
        {
            { "TextureColor", "gl_FragColor = texture2D(ps_s0, vTexCoord0.xy) * vFrontColor;" },
            { "TextureCentreColor", "gl_FragColor = texture2D(ps_s0, vec2(0.5, 0.5)) * vFrontColor;" },
            { "Texture", "gl_FragColor = texture2D(ps_s0, vTexCoord0.xy);" },
            { "TextureMask", "gl_FragColor = texture2D(ps_s0, vTexCoord0.xy) * vec4(1.0, 1.0, 1.0, texture2D(ps_s1, vTexCoord0.xy).r);" },
        };

        // Parameter types: class, type, rows, columns (EffectParameterClass and EffectParameterType).
        static readonly Dictionary<string, byte[]> _Types = new Dictionary<string, byte[]>
        {
            { "Matrix", new byte[] { 2, 3, 4, 4 } },
            { "float", new byte[] { 0, 3, 1, 1 } },
            { "int", new byte[] { 0, 2, 1, 1 } },
            { "bool", new byte[] { 0, 1, 1, 1 } },
            { "Vector2", new byte[] { 1, 3, 1, 2 } },
            { "Vector3", new byte[] { 1, 3, 1, 3 } },
            { "Vector4", new byte[] { 1, 3, 1, 4 } },
            { "Texture2D", new byte[] { 3, 7, 0, 0 } },
        };

        const string SilentOgg = "silence.ogg";
        const int SampleRate = 22050;

        static void Main(string[] args)
        {
            string content = args[0];
            string lists = AppContext.BaseDirectory;

            string effects = Directory.CreateDirectory(Path.Combine(content, "Effects")).FullName;
            string[] effect = null;
            var lines = new List<string[]>();
            foreach (string[] line in readList(Path.Combine(lists, "effects.txt")).Append(new[] { "effect" }))
            {
                if (line[0] != "effect")
                {
                    lines.Add(line);
                    continue;
                }
                if (effect != null)
                    writeXnb(Path.Combine(effects, effect[1] + ".xnb"), new[] { "Microsoft.Xna.Framework.Content.EffectReader, MonoGame.Framework" },
                        w => { byte[] mgfx = buildEffect(lines); w.Write(mgfx.Length); w.Write(mgfx); });
                effect = line;
                lines.Clear();
            }

            writeXact(readList(Path.Combine(lists, "cues.txt")).Select(l => l[0]).ToList(),
                Directory.CreateDirectory(Path.Combine(content, "Sounds")).FullName);

            string songs = Directory.CreateDirectory(Path.Combine(content, "Songs")).FullName;
            File.Copy(Path.Combine(lists, SilentOgg), Path.Combine(songs, SilentOgg), true);
            foreach (string[] song in readList(Path.Combine(lists, "songs.txt")))
            {
                writeXnb(Path.Combine(songs, song[0] + ".xnb"),
                    new[] { "Microsoft.Xna.Framework.Content.SongReader, MonoGame.Framework", "Microsoft.Xna.Framework.Content.Int32Reader, MonoGame.Framework" },
                    w => { w.Write(SilentOgg); w.Write7BitEncodedInt(2); w.Write(10000); });
            }
        }

        /// <summary>
        /// The words of each line of a list, skipping blank lines and # comments.
        /// </summary>
        static IEnumerable<string[]> readList(string path)
        {
            return File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#"))
                .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// An uncompressed DesktopGL XNB: the type readers, no shared resources, and the asset read
        /// by the first reader.
        /// </summary>
        static void writeXnb(string path, string[] readers, Action<BinaryWriter> writeAsset)
        {
            var data = new MemoryStream();
            var w = new BinaryWriter(data);
            w.Write(Encoding.ASCII.GetBytes("XNBd"));
            w.Write((byte)5);
            w.Write((byte)0);
            w.Write(0);
            w.Write7BitEncodedInt(readers.Length);
            foreach (string reader in readers)
            {
                w.Write(reader);
                w.Write(0);
            }
            w.Write7BitEncodedInt(0);
            w.Write7BitEncodedInt(1);
            writeAsset(w);
            w.Seek(6, SeekOrigin.Begin);
            w.Write((int)data.Length);
            File.WriteAllBytes(path, data.ToArray());
        }

        /// <summary>
        /// MGFX version 10 for OpenGL, as MonoGame's Effect reads it: constant buffers, shaders,
        /// parameters, techniques of one pass each.
        /// </summary>
        static byte[] buildEffect(List<string[]> lines)
        {
            List<string[]> parameters = lines.Where(l => l[0] != "technique").ToList();
            List<string[]> techniques = lines.Where(l => l[0] == "technique").ToList();
            var shaderKeys = new List<string>();
            var shaders = new List<byte[]>();
            var buffers = new List<(int Size, List<(int Parameter, int Offset)> Offsets)>();
            var passes = new List<(int Vs, int Ps)>();

            foreach (string[] t in techniques)
            {
                int vs = -1;
                if (t[2] != "-")
                {
                    vs = shaderKeys.IndexOf("vs " + t[2]);
                    if (vs < 0)
                    {
                        vs = shaders.Count;
                        shaderKeys.Add("vs " + t[2]);
                        shaders.Add(buildVertexShader(_VertexShaders[t[2]], parameters, buffers));
                    }
                }
                string psKey = "ps " + string.Join(" ", t.Skip(3));
                int ps = shaderKeys.IndexOf(psKey);
                if (ps < 0)
                {
                    ps = shaders.Count;
                    shaderKeys.Add(psKey);
                    shaders.Add(buildPixelShader(_PixelShaders[t[3]], t.Skip(4).Select(n => parameters.FindIndex(p => p[1] == n)).ToArray()));
                }
                passes.Add((vs, ps));
            }

            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            w.Write(buffers.Count);
            foreach (var buffer in buffers)
            {
                w.Write("vs_uniforms_vec4");
                w.Write((short)buffer.Size);
                w.Write(buffer.Offsets.Count);
                foreach (var o in buffer.Offsets)
                {
                    w.Write(o.Parameter);
                    w.Write((ushort)o.Offset);
                }
            }
            w.Write(shaders.Count);
            foreach (byte[] shader in shaders)
                w.Write(shader);

            w.Write(parameters.Count);
            foreach (string[] p in parameters)
            {
                byte[] type = _Types[p[0]];
                w.Write(type[0]);
                w.Write(type[1]);
                w.Write(p[1]);
                w.Write("");
                w.Write(0);
                w.Write(type[2]);
                w.Write(type[3]);
                w.Write(0);
                w.Write(0);
                // Values as floats (MojoShader keeps ints and bools as floats too); matrices start
                // as identity.
                for (int i = 0; i < type[2] * type[3]; i++)
                    w.Write(type[0] == 2 && i % 5 == 0 ? 1f : 0f);
            }

            w.Write(techniques.Count);
            for (int t = 0; t < techniques.Count; t++)
            {
                w.Write(techniques[t][1]);
                w.Write(0);
                w.Write(1);
                w.Write("P0");
                w.Write(0);
                w.Write(passes[t].Vs);
                w.Write(passes[t].Ps);
                bool blend = techniques[t][3] == "TextureMask";
                w.Write(blend);
                if (blend)
                {
                    // Alpha blending: Add, InverseSourceAlpha, SourceAlpha for alpha and colour.
                    w.Write(new byte[] { 0, 5, 4, 255, 255, 255, 255, 0, 5, 4, 15, 15, 15, 15 });
                    w.Write(-1);
                }
                w.Write(false);
                w.Write(false);
            }
            w.Write(0x5846474D);

            byte[] bodyBytes = body.ToArray();
            var mgfx = new MemoryStream();
            var h = new BinaryWriter(mgfx);
            h.Write(0x5846474D);
            h.Write((byte)10);
            h.Write((byte)0);
            // The effect key: MonoGame caches effects by it, so it must differ between effects.
            h.Write(bodyBytes.Aggregate(17, (k, b) => unchecked(k * 31 + b)));
            h.Write(bodyBytes);
            return mgfx.ToArray();
        }

        static byte[] buildVertexShader((string Main, byte[] Usages) vs, List<string[]> parameters, List<(int Size, List<(int Parameter, int Offset)> Offsets)> buffers)
        {
            var offsets = new List<(int Parameter, int Offset)>();
            int size = 0;
            string main = Regex.Replace(vs.Main, @"\$(\w+)", m =>
            {
                int p = parameters.FindIndex(x => x[1] == m.Groups[1].Value);
                if (!offsets.Any(o => o.Parameter == p))
                {
                    offsets.Add((p, size * 16));
                    size += parameters[p][0] == "Matrix" ? 4 : 1;
                }
                return (offsets.First(o => o.Parameter == p).Offset / 16).ToString();
            });
            string glsl = "uniform vec4 vs_uniforms_vec4[" + size + "];\nuniform vec4 posFixup;\n" +
                string.Concat(vs.Usages.Select((u, i) => "attribute vec4 vs_v" + i + ";\n")) +
                "varying vec4 vFrontColor;\nvarying vec4 vTexCoord0;\n" +
                "vec4 mul(vec4 v, int m) { return vec4(dot(v, vs_uniforms_vec4[m]), dot(v, vs_uniforms_vec4[m + 1]), dot(v, vs_uniforms_vec4[m + 2]), dot(v, vs_uniforms_vec4[m + 3])); }\n" +
                "void main()\n{\n" + main + "\n" +
                "gl_Position.y = gl_Position.y * posFixup.y;\ngl_Position.xy += posFixup.zw * gl_Position.ww;\ngl_Position.z = gl_Position.z * 2.0 - gl_Position.w;\n}\n";
            buffers.Add((size * 16, offsets));

            var data = new MemoryStream();
            var w = new BinaryWriter(data);
            w.Write(true);
            w.Write(glsl.Length);
            w.Write(Encoding.ASCII.GetBytes(glsl));
            w.Write((byte)0);
            w.Write((byte)1);
            w.Write((byte)(buffers.Count - 1));
            w.Write((byte)vs.Usages.Length);
            for (int i = 0; i < vs.Usages.Length; i++)
            {
                w.Write("vs_v" + i);
                w.Write(vs.Usages[i]);
                w.Write((byte)0);
                w.Write((short)0);
            }
            return data.ToArray();
        }

        /// <summary>
        /// Sampler N of the shader reads texture unit N, bound to the parameter textures[N].
        /// </summary>
        static byte[] buildPixelShader(string main, int[] textures)
        {
            string glsl = "uniform sampler2D ps_s0;\nuniform sampler2D ps_s1;\nvarying vec4 vFrontColor;\nvarying vec4 vTexCoord0;\nvoid main()\n{\n" + main + "\n}\n";
            var data = new MemoryStream();
            var w = new BinaryWriter(data);
            w.Write(false);
            w.Write(glsl.Length);
            w.Write(Encoding.ASCII.GetBytes(glsl));
            w.Write((byte)textures.Length);
            for (int i = 0; i < textures.Length; i++)
            {
                w.Write((byte)0);
                w.Write((byte)i);
                w.Write((byte)i);
                w.Write(false);
                w.Write("ps_s" + i);
                w.Write((byte)textures[i]);
            }
            w.Write((byte)0);
            w.Write((byte)0);
            return data.ToArray();
        }

        /// <summary>
        /// The XACT settings, wave bank and sound bank in the layouts MonoGame's AudioEngine,
        /// WaveBank and SoundBank read: one category, the public cue variable Volume (0 to 1), one
        /// silent 16-bit mono PCM wave of 0.1 s, and one simple cue per name, all playing that wave.
        /// </summary>
        static void writeXact(List<string> cues, string folder)
        {
            const string Bank = "PixelBoarder";
            const byte ZeroDecibels = 0xb4;

            var data = new MemoryStream();
            var w = new BinaryWriter(data);
            const int XgsHeader = 77, Category = 10, Variable = 13;
            w.Write(Encoding.ASCII.GetBytes("XGSF"));
            w.Write((ushort)0);
            w.Write((ushort)42);
            w.Write((ushort)0);
            w.Write(0L);
            w.Write((byte)1);
            w.Write((ushort)1);
            w.Write((ushort)1);
            w.Write(0);
            w.Write((ushort)0);
            w.Write((ushort)0);
            w.Write((ushort)0);
            w.Write(XgsHeader);
            w.Write(XgsHeader + Category);
            w.Write(new byte[16]);
            w.Write(XgsHeader + Category + Variable);
            w.Write(XgsHeader + Category + Variable + "Default\0".Length);
            w.Write(new byte[12]);
            // The category: no instance limit, no fades, 0 dB, public.
            w.Write((byte)0xff);
            w.Write(0);
            w.Write((byte)0);
            w.Write((ushort)0);
            w.Write(ZeroDecibels);
            w.Write((byte)2);
            // Volume: public (1), a cue instance variable (4); starts at 1, runs from 0 to 1.
            w.Write((byte)5);
            w.Write(1f);
            w.Write(0f);
            w.Write(1f);
            w.Write(Encoding.ASCII.GetBytes("Default\0Volume\0"));
            File.WriteAllBytes(Path.Combine(folder, Bank + ".xgs"), data.ToArray());

            data = new MemoryStream();
            w = new BinaryWriter(data);
            const int XwbHeader = 52, BankData = 96, Entry = 24, WaveLength = SampleRate / 10 * 2;
            w.Write(Encoding.ASCII.GetBytes("WBND"));
            w.Write(46);
            w.Write(44);
            w.Write(XwbHeader);
            w.Write(BankData);
            w.Write(XwbHeader + BankData);
            w.Write(Entry);
            w.Write(new byte[16]);
            w.Write(XwbHeader + BankData + Entry);
            w.Write(WaveLength);
            // Bank data: flags, one entry, name, entry size, no names, alignment, compact format, build time.
            w.Write(0);
            w.Write(1);
            w.Write(Encoding.ASCII.GetBytes(Bank.PadRight(64, '\0')));
            w.Write(Entry);
            w.Write(0);
            w.Write(4);
            w.Write(new byte[12]);
            // The entry: format (PCM, 1 channel, the rate, block align 2, 16 bits), offset, length, no loop.
            w.Write(0);
            w.Write(unchecked((1 << 2) | (SampleRate << 5) | (2 << 23) | (1 << 31)));
            w.Write(0);
            w.Write(WaveLength);
            w.Write(0L);
            w.Write(new byte[WaveLength]);
            File.WriteAllBytes(Path.Combine(folder, Bank + ".xwb"), data.ToArray());

            data = new MemoryStream();
            w = new BinaryWriter(data);
            const int XsbHeader = 74, BankName = 64, Cue = 5;
            byte[] names = Encoding.ASCII.GetBytes(string.Concat(cues.Select(c => c + "\0")));
            int simpleCues = XsbHeader + BankName + names.Length;
            int sound = simpleCues + Cue * cues.Count;
            w.Write(Encoding.ASCII.GetBytes("SDBK"));
            w.Write((ushort)0);
            w.Write((ushort)43);
            w.Write((ushort)0);
            w.Write(0L);
            w.Write((byte)1);
            w.Write((ushort)cues.Count);
            w.Write((ushort)0);
            w.Write((ushort)0);
            w.Write((ushort)cues.Count);
            w.Write((byte)1);
            w.Write((ushort)1);
            w.Write((ushort)names.Length);
            w.Write((ushort)0);
            w.Write(simpleCues);
            w.Write(0);
            w.Write(XsbHeader + BankName);
            w.Write(new byte[12]);
            w.Write(XsbHeader);
            w.Write(0L);
            w.Write(sound);
            w.Write(Encoding.ASCII.GetBytes(Bank.PadRight(BankName, '\0')));
            w.Write(names);
            foreach (string cue in cues)
            {
                w.Write((byte)0);
                w.Write(sound);
            }
            // The sound: simple, category 0, 0 dB, no pitch, priority 0, track 0 of wave bank 0.
            w.Write((byte)0);
            w.Write((ushort)0);
            w.Write(ZeroDecibels);
            w.Write((short)0);
            w.Write((byte)0);
            w.Write((ushort)0);
            w.Write((ushort)0);
            w.Write((byte)0);
            File.WriteAllBytes(Path.Combine(folder, Bank + ".xsb"), data.ToArray());
        }
    }
}
