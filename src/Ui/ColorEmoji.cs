using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using Solsavik.Core;

namespace Solsavik.Ui;

/// <summary>Renderiza emojis coloridos a partir das camadas COLR/CPAL da
/// Segoe UI Emoji. Cada emoji vira uma DrawingImage com as geometrias dos
/// glifos pintadas com a paleta da fonte; ligaduras GSUB juntam sequencias
/// ZWJ e tons de pele num so glifo. Sem a fonte, o texto fica puro.</summary>
public static class ColorEmoji
{
    /// <summary>
    /// Outlines are built 64 units high. The Image rescales, so only proportions matter.
    /// </summary>
    private const double Em = 64d;

    /// <summary>
    /// Parsed COLR, CPAL and GSUB data. Base maps a glyph to a range of layers.
    /// </summary>
    private sealed class EmojiFont
    {
        public GlyphTypeface Face = null!;
        public IDictionary<int, ushort> Cmap = null!;
        public Rect Frame;
        public readonly Dictionary<ushort, (int Start, int Count)> Base = new();
        public ushort[] LayerGlyph = [];
        public ushort[] LayerPal = [];
        public Color[] Palette = [];
        /// <summary>Ligaduras (GSUB tipo 4): primeiro glifo da sequencia
        /// -> [(restante, resultado)].</summary>
        public readonly Dictionary<ushort, List<(ushort[] Tail, ushort Out)>> Ligs = new();
        /// <summary>Glifos invisiveis (ZWJ e seletores de variacao).</summary>
        public readonly HashSet<ushort> Invisible = [];
        /// <summary>Seletores de variacao (FE0F/FE0E).</summary>
        public readonly HashSet<ushort> Selectors = [];
        /// <summary>Modificadores de tom de pele (1F3FB-1F3FF).</summary>
        public readonly HashSet<ushort> Modifiers = [];
    }

    /// <summary>
    /// Loaded once on first use. Load catches its own errors, so a failed load stays null and the
    /// feature is off.
    /// </summary>
    private static readonly Lazy<EmojiFont?> Font = new(Load);
    private static readonly Dictionary<string, ImageSource?> Cache = new();

    public static bool HasEmoji(string s) => MightHaveEmoji(s) && Split(s).Any(p => p.Emoji);

    /// <summary>Adiciona texto colorindo as sequencias de emoji. Fora de
    /// emoji vira Run simples (herda a cor e a fonte normais); sem emoji,
    /// Run direto, sem montar segmentos. Emoji sem fonte ou com erro de
    /// render vira Run de texto — a mensagem nunca some.</summary>
    public static void AddText(InlineCollection inlines, string text)
    {
        if (!MightHaveEmoji(text))
        {
            inlines.Add(new Run(text));
            return;
        }
        foreach ((bool emoji, string chunk) in Split(text))
        {
            // A null from MakeInline becomes a plain Run, so the text is never lost.
            Inline? inline = emoji ? MakeInline(chunk) : null;
            inlines.Add(inline ?? new Run(chunk));
        }
    }

    /// <summary>Texto puro ou com emoji: conteudo do TextBlock. Sem emoji,
    /// propriedade Text (nenhuma alocacao de segmentos).</summary>
    public static void SetText(TextBlock tb, string text)
    {
        // Cleared first so earlier inlines do not remain ahead of the new content.
        tb.Inlines.Clear();
        if (!MightHaveEmoji(text))
        {
            tb.Text = text;
            return;
        }
        AddText(tb.Inlines, text);
    }

    /// <summary>Cluster -> imagem colorida centrada na linha, com a altura
    /// ligada ao tamanho da fonte. Null se nao der pra renderizar.</summary>
    private static Inline? MakeInline(string cluster)
    {
        ImageSource? src = Render(cluster);
        if (src == null) return null;
        var img = new Image
        {
            Source = src,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(1, 0, 1, 0),
        };
        // 1,2x do tamanho do texto.
        var binding = new Binding
        {
            Path = new PropertyPath(TextElement.FontSizeProperty),
            RelativeSource = RelativeSource.Self,
            Converter = SizeConverter.Instance,
        };
        img.SetBinding(FrameworkElement.HeightProperty, binding);
        img.ToolTip = null;
        return new InlineUIContainer(img) { BaselineAlignment = BaselineAlignment.Center };
    }

    /// <summary>Filtro rapido: so segmenta texto que pode conter emoji.</summary>
    private static bool MightHaveEmoji(string s)
    {
        foreach (char c in s)
            if (char.IsHighSurrogate(c) || c is >= '\u2190' and <= '\u2BFF'
                || c is '©' or '®' or '‼' or '⁉' or '™' or 'ℹ' or '〰' or '〽' or '㊗' or '㊙' or '\uFE0F')
                return true;
        return false;
    }

    /// <summary>
    /// A lone surrogate is returned as itself and advances by 1, so malformed text never stalls the
    /// scan.
    /// </summary>
    private static int CpAt(string s, int i) =>
        (i + 1 < s.Length && char.IsHighSurrogate(s[i]) && char.IsLowSurrogate(s[i + 1]))
            ? char.ConvertToUtf32(s[i], s[i + 1]) : s[i];
    private static int Len(int cp) => cp > 0xFFFF ? 2 : 1;
    private static bool IsRegional(int cp) => cp is >= 0x1F1E6 and <= 0x1F1FF;
    private static bool IsPictographic(int cp) => cp >= 0x1F000 || cp is >= 0x2190 and <= 0x2BFF;

    /// <summary>Pictografico com glifo colorido na fonte. VS15 forca texto;
    /// a partir de U+1F000 e sempre emoji, abaixo disso so com VS16 ou se a
    /// apresentacao padrao do simbolo for emoji.</summary>
    private static bool IsEmojiStart(EmojiFont f, string s, int i, int cp)
    {
        int j = i + Len(cp);
        int next = j < s.Length ? CpAt(s, j) : -1;
        // VS15 asks for text presentation even when a color glyph exists, so it is checked first.
        if (next == 0xFE0E) return false;
        // Only glyphs with color layers or starting a ligature count. A monochrome glyph in this
        // font stays text.
        if (!f.Cmap.TryGetValue(cp, out ushort g) || (!f.Base.ContainsKey(g) && !f.Ligs.ContainsKey(g))) return false;
        if (cp >= 0x1F000) return true;
        return next == 0xFE0F || BmpEmoji.Contains(cp);
    }

    /// <summary>Simbolos do BMP com apresentacao emoji por padrao: viram
    /// emoji mesmo sem VS16.</summary>
    private static readonly HashSet<int> BmpEmoji =
    [
        0x231A, 0x231B, 0x23E9, 0x23EA, 0x23EB, 0x23EC, 0x23F0, 0x23F3, 0x25FD,
        0x25FE, 0x2614, 0x2615, 0x2648, 0x2649, 0x264A, 0x264B, 0x264C, 0x264D,
        0x264E, 0x264F, 0x2650, 0x2651, 0x2652, 0x2653, 0x267F, 0x2693, 0x26A1,
        0x26AA, 0x26AB, 0x26BD, 0x26BE, 0x26C4, 0x26C5, 0x26CE, 0x26D4, 0x26EA,
        0x26F2, 0x26F3, 0x26F5, 0x26FA, 0x26FD, 0x2705, 0x270A, 0x270B, 0x2728,
        0x274C, 0x274E, 0x2753, 0x2754, 0x2755, 0x2757, 0x2795, 0x2796, 0x2797,
        0x27B0, 0x27BF, 0x2B1B, 0x2B1C, 0x2B50, 0x2B55,
    ];

    /// <summary>Fim do cluster: bandeira (par de indicadores regionais) ou
    /// base seguida de seletores de variacao, tons de pele, keycap, tags e
    /// juncoes ZWJ com outro pictografico.</summary>
    private static int ClusterEnd(string s, int i)
    {
        int cp = CpAt(s, i);
        int j = i + Len(cp);
        if (IsRegional(cp))
        {
            // Regional indicators lie above U+FFFF, so a pair advances 2 chars. An unpaired
            // indicator forms a cluster alone.
            if (j < s.Length && IsRegional(CpAt(s, j))) j += 2;
            return j;
        }
        while (j < s.Length)
        {
            int c = CpAt(s, j);
            // Variation selectors, skin tones, the keycap mark and tag characters (subdivision
            // flags) extend the cluster.
            if (c is 0xFE0E or 0xFE0F or >= 0x1F3FB and <= 0x1F3FF or 0x20E3
                or >= 0xE0020 and <= 0xE007F)
            {
                j += Len(c);
            }
            else if (c == 0x200D && j + 1 < s.Length && IsPictographic(CpAt(s, j + 1)))
            {
                j += 1 + Len(CpAt(s, j + 1));
            }
            else break;
        }
        return j;
    }

    /// <summary>Quebra o texto em (emoji?, texto): so vira emoji o cluster
    /// que a Segoe UI Emoji tem colorido. Sem fonte, texto puro.</summary>
    private static List<(bool Emoji, string Text)> Split(string s)
    {
        var list = new List<(bool, string)>();
        EmojiFont? f = Font.Value;
        if (f == null)
        {
            list.Add((false, s));
            return list;
        }
        var sb = new StringBuilder();
        int i = 0;
        while (i < s.Length)
        {
            int cp = CpAt(s, i);
            // Digits, '#' and '*' pass the prefilter for keycaps but become emoji only if
            // IsEmojiStart accepts them.
            if ((cp >= 0x1F000 || cp >= 0x2190 || cp is 0x00A9 or 0x00AE
                 || cp is >= 0x30 and <= 0x39 or 0x23 or 0x2A)
                && IsEmojiStart(f, s, i, cp))
            {
                int end = ClusterEnd(s, i);
                if (sb.Length > 0) { list.Add((false, sb.ToString())); sb.Clear(); }
                list.Add((true, s.Substring(i, end - i)));
                i = end;
            }
            else
            {
                // A whole surrogate pair is copied so it is never split across chunks.
                sb.Append(s, i, Len(cp));
                i += Len(cp);
            }
        }
        if (sb.Length > 0) list.Add((false, sb.ToString()));
        return list;
    }

    /// <summary>Null (cacheado) quando o cluster nao tem glifos coloridos.</summary>
    private static ImageSource? Render(string cluster)
    {
        if (Cache.TryGetValue(cluster, out ImageSource? src)) return src;
        EmojiFont? f = Font.Value;
        ImageSource? result = null;
        if (f != null)
        {
            try
            {
                result = Draw(f, cluster);
            }
            catch (Exception e)
            {
                Log.Error("desenhar emoji", e);
            }
        }
        // Null results are cached too. Past 4000 entries the cache is cleared completely instead
        // of evicting entries.
        if (Cache.Count > 4000) Cache.Clear();
        Cache[cluster] = result;
        return result;
    }

    private static ImageSource? Draw(EmojiFont f, string cluster)
    {
        // Glifos do cluster, depois as ligaduras. Se sobrar mais de um glifo
        // visivel, tenta de novo sem os seletores de variacao e fica com a
        // versao que tiver menos glifos visiveis.
        var mapped = new List<ushort>();
        for (int p = 0; p < cluster.Length;)
        {
            int cp = CpAt(cluster, p);
            // Code points missing from the cmap are dropped.
            if (f.Cmap.TryGetValue(cp, out ushort g)) mapped.Add(g);
            p += Len(cp);
        }
        List<ushort> glyphs = ApplyLigatures(f, mapped);
        // A selector can block a ligature. If stripping selectors yields fewer visible glyphs,
        // that version is drawn.
        if (VisibleCount(f, glyphs) > 1)
        {
            List<ushort> stripped = ApplyLigatures(f, mapped.Where(g => !f.Selectors.Contains(g)).ToList());
            if (VisibleCount(f, stripped) < VisibleCount(f, glyphs)) glyphs = stripped;
        }
        var visible = new List<ushort>();
        foreach (ushort g in glyphs)
        {
            if (f.Invisible.Contains(g)) continue;
            // Modificador solto depois de outro glifo: descartado.
            if (visible.Count > 0 && f.Modifiers.Contains(g)) continue;
            visible.Add(g);
        }
        // Null makes the caller fall back to a text Run.
        if (visible.Count == 0) return null;

        // Glifos lado a lado, avancando pela largura de cada um; a altura
        // vem do quadro comum da fonte.
        var dg = new DrawingGroup();
        double x = 0;
        bool any = false;
        foreach (ushort g in visible)
        {
            var line = new DrawingGroup { Transform = new TranslateTransform(x, 0) };
            if (f.Base.TryGetValue(g, out (int Start, int Count) lyr))
            {
                for (int k = 0; k < lyr.Count; k++)
                {
                    Geometry? geo = f.Face.GetGlyphOutline(f.LayerGlyph[lyr.Start + k], Em, Em);
                    if (geo == null || geo.IsEmpty()) continue;
                    ushort pi = f.LayerPal[lyr.Start + k];
                    // Cor da paleta pelo indice da camada; fora da paleta,
                    // cor do texto.
                    Color c = pi < f.Palette.Length ? f.Palette[pi] : TextColor();
                    line.Children.Add(new GeometryDrawing(new SolidColorBrush(c), null, geo));
                }
            }
            else
            {
                Geometry? geo = f.Face.GetGlyphOutline(g, Em, Em);
                if (geo != null && !geo.IsEmpty())
                    line.Children.Add(new GeometryDrawing(new SolidColorBrush(TextColor()), null, geo));
            }
            if (line.Children.Count > 0) { dg.Children.Add(line); any = true; }
            // Advance widths are fractions of an em; an advance of 1.0 moves x by 64.
            x += f.Face.AdvanceWidths[g] * Em;
        }
        if (!any) return null;
        // Retangulo transparente fixa os limites do desenho.
        var bounds = new RectangleGeometry(new Rect(0, f.Frame.Top, Math.Max(x, 1), f.Frame.Height));
        dg.Children.Insert(0, new GeometryDrawing(System.Windows.Media.Brushes.Transparent, null, bounds));
        // The image is cached and reused by many Image elements; once frozen it cannot be changed
        // and can be shared.
        dg.Freeze();
        var img = new DrawingImage(dg);
        img.Freeze();
        return img;
    }

    private static int VisibleCount(EmojiFont f, List<ushort> glyphs) =>
        glyphs.Count(g => !f.Invisible.Contains(g));

    /// <summary>Cor do recurso "Text" do tema; sem ele, branco.</summary>
    private static Color TextColor() =>
        Application.Current?.TryFindResource("Text") is SolidColorBrush b ? b.Color : Colors.White;

    /// <summary>Aplica as ligaduras GSUB tipo 4 em ate tres passadas,
    /// parando quando uma passada nao muda nada.</summary>
    private static List<ushort> ApplyLigatures(EmojiFont f, List<ushort> g)
    {
        // A ligature's output glyph can start another ligature, so later passes combine what
        // earlier ones produced. Three passes at most bounds the work.
        for (int pass = 0; pass < 3; pass++)
        {
            bool changed = false;
            var next = new List<ushort>(g.Count);
            for (int i = 0; i < g.Count;)
            {
                (ushort[] Tail, ushort Out)? hit = null;
                if (f.Ligs.TryGetValue(g[i], out List<(ushort[] Tail, ushort Out)>? alts))
                {
                    foreach ((ushort[] Tail, ushort Out) alt in alts)
                    {
                        // Tails that run past the end cannot match.
                        if (i + 1 + alt.Tail.Length > g.Count) continue;
                        bool ok = true;
                        for (int k = 0; k < alt.Tail.Length && ok; k++)
                            ok = g[i + 1 + k] == alt.Tail[k];
                        if (ok) { hit = alt; break; }
                    }
                }
                if (hit is { } h)
                {
                    next.Add(h.Out);
                    i += 1 + h.Tail.Length;
                    changed = true;
                }
                else
                {
                    next.Add(g[i]);
                    i++;
                }
            }
            g = next;
            if (!changed) break;
        }
        return g;
    }

    private static EmojiFont? Load()
    {
        try
        {
            string fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            string path = Path.Combine(fonts, "seguiemj.ttf");
            if (!File.Exists(path)) return null;
            var f = new EmojiFont { Face = new GlyphTypeface(new Uri(path)) };
            f.Cmap = f.Face.CharacterToGlyphMap;
            using var s = File.OpenRead(path);
            Dictionary<string, (long Off, long Len)> tables = ReadTables(s);
            if (!tables.TryGetValue("COLR", out var colr) || !tables.TryGetValue("CPAL", out var cpal)) return null;

            // COLR version 0 header is 14 bytes: base count at 2, base and layer offsets at 4 and
            // 8, layer count at 12. Both offsets are relative to the COLR table.
            byte[] colrHead = Read(s, colr.Off, 14);
            int baseCount = U16(colrHead, 2);
            int layerCount = U16(colrHead, 12);
            long baseOff = U32(colrHead, 4);
            long layerOff = U32(colrHead, 8);
            // Without base or layer records nothing can be colored, so the whole font is
            // discarded.
            if (baseCount == 0 || layerCount == 0) return null;
            // Each base record is 6 bytes: glyph, first layer index, layer count.
            byte[] bt = Read(s, colr.Off + baseOff, baseCount * 6);
            for (int i = 0; i < baseCount; i++)
                f.Base[(ushort)U16(bt, i * 6)] = (U16(bt, i * 6 + 2), U16(bt, i * 6 + 4));
            // Each layer record is 4 bytes: glyph and palette index. LayerGlyph and LayerPal are
            // parallel arrays indexed by the ranges in Base.
            byte[] lt = Read(s, colr.Off + layerOff, layerCount * 4);
            f.LayerGlyph = new ushort[layerCount];
            f.LayerPal = new ushort[layerCount];
            for (int i = 0; i < layerCount; i++)
            {
                f.LayerGlyph[i] = (ushort)U16(lt, i * 4);
                f.LayerPal[i] = (ushort)U16(lt, i * 4 + 2);
            }

            byte[] cpalHead = Read(s, cpal.Off, 14);
            int palEntries = U16(cpalHead, 2);
            int numPal = U16(cpalHead, 12);
            long colOff = U32(cpalHead, 8);
            // Colors start at colOff, skipping 4 bytes for each record counted by the value read
            // at byte 12, and palEntries records are read from there.
            byte[] cols = Read(s, cpal.Off + colOff + numPal * 4L, palEntries * 4);
            f.Palette = new Color[palEntries];
            for (int i = 0; i < palEntries; i++)
                f.Palette[i] = Color.FromArgb(cols[i * 4 + 3], cols[i * 4 + 2], cols[i * 4 + 1], cols[i * 4]);

            // The size limit also keeps the int cast in range. Without GSUB, clusters are drawn
            // glyph by glyph.
            if (tables.TryGetValue("GSUB", out var gsub) && gsub.Len < 8_000_000)
                ReadLigatures(Read(s, gsub.Off, (int)gsub.Len), f);
            // Longest tail first, because ApplyLigatures takes the first match. A long ZWJ
            // sequence must win over a shorter ligature that is its prefix.
            foreach (List<(ushort[] Tail, ushort Out)> alts in f.Ligs.Values)
                alts.Sort((x, y) => y.Tail.Length.CompareTo(x.Tail.Length));
            // Invisiveis (ZWJ e seletores), seletores de variacao e
            // modificadores de tom.
            foreach (int inv in new[] { 0x200D, 0xFE0F, 0xFE0E })
                if (f.Cmap.TryGetValue(inv, out ushort g2)) f.Invisible.Add(g2);
            foreach (int sel in new[] { 0xFE0F, 0xFE0E })
                if (f.Cmap.TryGetValue(sel, out ushort g2)) f.Selectors.Add(g2);
            for (int mod = 0x1F3FB; mod <= 0x1F3FF; mod++)
                if (f.Cmap.TryGetValue(mod, out ushort g2)) f.Modifiers.Add(g2);

            // Quadro vertical comum a todos os emojis: caixa do 😀 com
            // folga, ou um padrao fixo.
            Rect frame = new(0, -60.8, Em, 76.8);
            if (f.Cmap.TryGetValue(0x1F600, out ushort g1) && f.Base.TryGetValue(g1, out (int Start, int Count) bl))
            {
                Rect u = Rect.Empty;
                for (int k = 0; k < bl.Count; k++)
                {
                    Geometry? geo = f.Face.GetGlyphOutline(f.LayerGlyph[bl.Start + k], Em, Em);
                    if (geo != null) u.Union(geo.Bounds);
                }
                // The padding is 0.04 × 64 = 2.56 units above and below.
                if (!u.IsEmpty) { u.Inflate(0, Em * 0.04); frame = u; }
            }
            f.Frame = frame;
            return f;
        }
        catch (Exception e)
        {
            Log.Error("emoji colorido (fonte)", e);
            return null;
        }
    }

    /// <summary>Tabelas do sfnt (offsets absolutos no arquivo).</summary>
    private static Dictionary<string, (long Off, long Len)> ReadTables(FileStream fs)
    {
        byte[] head = Read(fs, 0, 12);
        int count = U16(head, 4);
        // Table records are 16 bytes: tag, checksum, offset at 8, length at 12.
        byte[] dir = Read(fs, 12, count * 16);
        var t = new Dictionary<string, (long, long)>();
        for (int i = 0; i < count; i++)
            t[Encoding.ASCII.GetString(dir, i * 16, 4)] = (U32(dir, i * 16 + 8), U32(dir, i * 16 + 12));
        return t;
    }

    private static void ReadLigatures(byte[] g, EmojiFont f)
    {
        // The LookupList offset is at byte 8 of the GSUB header. Each lookup has its type at +0,
        // its subtable count at +4 and the offsets from +6.
        int lookupListOff = U16(g, 8);
        int lookupCount = U16(g, lookupListOff);
        for (int li = 0; li < lookupCount; li++)
        {
            int lookup = lookupListOff + U16(g, lookupListOff + 2 + li * 2);
            int type = U16(g, lookup);
            int subCount = U16(g, lookup + 4);
            for (int si = 0; si < subCount; si++)
            {
                int sub = lookup + U16(g, lookup + 6 + si * 2);
                int subType = type;
                // An extension lookup (type 7) holds the real subtype at +2 and a 32-bit offset at
                // +4, relative to the extension subtable itself.
                if (subType == 7)
                {
                    subType = U16(g, sub + 2);
                    sub += (int)U32(g, sub + 4);
                }
                if (subType == 4) ReadLigatureSubst(g, sub, f);
            }
        }
    }

    /// <summary>Subtabela GSUB tipo 4 (ligature substitution).</summary>
    private static void ReadLigatureSubst(byte[] g, int sub, EmojiFont f)
    {
        int cov = sub + U16(g, sub + 2);
        List<ushort> firsts = Coverage(g, cov);
        int setCount = U16(g, sub + 4);
        // Ligature set N belongs to coverage glyph N, so the loop is bounded by both counts.
        for (int setIdx = 0; setIdx < setCount && setIdx < firsts.Count; setIdx++)
        {
            int set = sub + U16(g, sub + 6 + setIdx * 2);
            int ligs = U16(g, set);
            for (int ligIdx = 0; ligIdx < ligs; ligIdx++)
            {
                int lig = set + U16(g, set + 2 + ligIdx * 2);
                ushort outg = (ushort)U16(g, lig);
                int comps = U16(g, lig + 2);
                if (comps < 1) continue;
                // The component count includes the first glyph, so the tail holds one fewer. A
                // count of 2 stores one tail glyph.
                var rest = new ushort[comps - 1];
                for (int c = 0; c < rest.Length; c++) rest[c] = (ushort)U16(g, lig + 4 + c * 2);
                if (!f.Ligs.TryGetValue(firsts[setIdx], out List<(ushort[] Tail, ushort Out)>? alts))
                    f.Ligs[firsts[setIdx]] = alts = [];
                alts.Add((rest, outg));
            }
        }
    }

    /// <summary>Glifos cobertos por uma Coverage table (formatos 1 e 2).</summary>
    private static List<ushort> Coverage(byte[] g, int cov)
    {
        var list = new List<ushort>();
        int format = U16(g, cov);
        if (format == 1)
        {
            int n = U16(g, cov + 2);
            for (int i = 0; i < n; i++) list.Add((ushort)U16(g, cov + 4 + i * 2));
        }
        else if (format == 2)
        {
            int ranges = U16(g, cov + 2);
            for (int r = 0; r < ranges; r++)
            {
                int start = U16(g, cov + 4 + r * 6);
                int end = U16(g, cov + 6 + r * 6);
                int startIdx = U16(g, cov + 8 + r * 6);
                for (int id = start; id <= end; id++)
                {
                    // In format 2 each range says at which coverage index it starts. Indexes that
                    // are never filled stay 0.
                    int idx = startIdx + id - start;
                    while (list.Count <= idx) list.Add(0);
                    list[idx] = (ushort)id;
                }
            }
        }
        return list;
    }

    private static byte[] Read(FileStream fs, long off, int len)
    {
        var buf = new byte[len];
        fs.Seek(off, SeekOrigin.Begin);
        int got = 0;
        while (got < len)
        {
            int n = fs.Read(buf, got, len - got);
            // A truncated file throws here and Load turns that into null.
            if (n <= 0) throw new EndOfStreamException();
            got += n;
        }
        return buf;
    }

    /// <summary>
    /// sfnt data is big-endian.
    /// </summary>
    private static int U16(byte[] b, int i) => (b[i] << 8) | b[i + 1];
    private static long U32(byte[] b, int i) => ((long)b[i] << 24) | ((long)b[i + 1] << 16) | ((long)b[i + 2] << 8) | b[i + 3];

    private sealed class SizeConverter : IValueConverter
    {
        public static readonly SizeConverter Instance = new();
        /// <summary>
        /// 14 becomes 16.8. A non-double value falls back to 17.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            value is double d ? Math.Round(d * 1.2, 1) : 17.0;
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
