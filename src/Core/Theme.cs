using System.IO;
using System.Windows;
using System.Windows.Media;

namespace Solsavik.Core;

/// <summary>
/// As cores do Solsavik (preto, grafite, preto profundo).
///
/// Cada tema é um conjunto inteiro de cores (preto cheio, OLED, grafite).
/// `Apply()` joga as cores certas nos recursos sem trocar os pincéis que já
/// existem — quem já usava aqueles pincéis acompanha a troca.
/// </summary>
public static class Theme
{
    /// <summary>Acontece quando trocam o tema ou mudam a imagem de fundo.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Falls back to "dark" when the saved theme id is unknown.
    /// </summary>
    public static string Current => Palettes.ContainsKey(Config.Settings.Theme) ? Config.Settings.Theme : "dark";

    /// <summary>Pega uma cor (ex.: "#0A0A0A") de um tema.</summary>
    public static string PaletteColor(string id, string key) =>
        (Palettes.GetValueOrDefault(id) ?? Palettes["dark"]).GetValueOrDefault(key) ?? Palettes["dark"][key];

    /// <summary>Os temas disponíveis: id · nome · descrição curta.</summary>
    public static readonly (string Id, string Name, string Desc)[] All =
    [
        ("dark", "Preto", "O visual padrão do Solsavik"),
        ("deep", "Preto OLED", "Preto absoluto, ideal para telas OLED"),
        ("graphite", "Grafite", "Cinza escuro, um pouco mais claro"),
    ];

    /// <summary>
    /// Every palette must define the same keys, including Bubble0 and Bubble1, because Apply
    /// indexes them directly.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Palettes = new()
    {
        ["dark"] = new()
        {
            // "Bubble0"/"Bubble1" são o degradê do balão da mensagem do usuário (UserBubble).
            ["Bg"] = "#0A0A0A", ["Surface"] = "#141414", ["Surface2"] = "#1F1F1F",
            ["Surface3"] = "#0F0F0F", ["Zebra"] = "#0D0D0D",
            ["Line"] = "#2A2A2A", ["LineSoft"] = "#1C1C1C",
            ["CodeBg"] = "#070707", ["InlineCode"] = "#1E1A1D",
            ["AccentDim"] = "#2C1D25", ["ErrDim"] = "#2E1A1F",
            ["Bubble0"] = "#241A20", ["Bubble1"] = "#1A1719",
        },
        ["deep"] = new()
        {
            ["Bg"] = "#000000", ["Surface"] = "#0E0E0E", ["Surface2"] = "#1A1A1A",
            ["Surface3"] = "#080808", ["Zebra"] = "#050505",
            ["Line"] = "#232323", ["LineSoft"] = "#161616",
            ["CodeBg"] = "#000000", ["InlineCode"] = "#1A1619",
            ["AccentDim"] = "#24171E", ["ErrDim"] = "#26151A",
            ["Bubble0"] = "#1E161B", ["Bubble1"] = "#141214",
        },
        ["graphite"] = new()
        {
            ["Bg"] = "#161616", ["Surface"] = "#1F1F1F", ["Surface2"] = "#2A2A2A",
            ["Surface3"] = "#1A1A1A", ["Zebra"] = "#191919",
            ["Line"] = "#333333", ["LineSoft"] = "#262626",
            ["CodeBg"] = "#111111", ["InlineCode"] = "#2A2528",
            ["AccentDim"] = "#3A2A33", ["ErrDim"] = "#3A2228",
            ["Bubble0"] = "#33282F", ["Bubble1"] = "#292629",
        },
    };

    private static Color Hex(string s) => (Color)ColorConverter.ConvertFromString(s);

    /// <summary>Aplica a paleta do tema atual sobre os recursos e avisa todo mundo.</summary>
    public static void Apply()
    {
        var res = Application.Current.Resources;
        var palette = Palettes[Current];
        foreach (var (key, value) in palette)
        {
            // Bubble keys feed the UserBubble gradient instead of being brushes of their own.
            if (key.StartsWith("Bubble")) continue; // tratado abaixo (é um degradê)
            // Se já for um pincel próprio (sem estar congelado), a gente mexe só
            // na cor — o que estava usando aquele pincel continua valendo.
            // Senão, cria um pincel novo e coloca no lugar.
            if (res[key] is SolidColorBrush sb && !sb.IsFrozen) sb.Color = Hex(value);
            else res[key] = new SolidColorBrush(Hex(value));
        }
        // Balão do usuário: degradê em diagonal.
        if (res["UserBubble"] is LinearGradientBrush lg && !lg.IsFrozen && lg.GradientStops.Count == 2)
        {
            lg.GradientStops[0].Color = Hex(palette["Bubble0"]);
            lg.GradientStops[1].Color = Hex(palette["Bubble1"]);
        }
        else
        {
            res["UserBubble"] = new LinearGradientBrush(Hex(palette["Bubble0"]), Hex(palette["Bubble1"]),
                new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
        }
        Changed?.Invoke();
    }

    public static void SetTheme(string id)
    {
        // Unknown ids are ignored, so nothing is saved and no event fires.
        if (!Palettes.ContainsKey(id)) return;
        Config.Settings.Theme = id;
        Config.Save();
        Apply();
    }

    // === Imagem de fundo (por cima de qualquer tema) ===

    public static bool HasBackground => !string.IsNullOrEmpty(Config.Settings.BackgroundImage) && File.Exists(Config.Settings.BackgroundImage);

    /// <summary>Lê a imagem de fundo escolhida nas Configurações, já pronta para mostrar. Nulo se não tiver nenhuma escolhida (ou se o arquivo não abrir).</summary>
    public static ImageSource? LoadBackground()
    {
        if (!HasBackground) return null;
        try
        {
            var b = new System.Windows.Media.Imaging.BitmapImage();
            b.BeginInit();
            b.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // The decode is capped at 1920 pixels wide, so a 4000-pixel-wide photo is decoded at
            // 1920 and its height scales to match.
            b.DecodePixelWidth = 1920; // já reduz na decodificação — poupa muita memória em monitores normais
            b.UriSource = new System.Uri(Config.Settings.BackgroundImage, UriKind.Absolute);
            b.EndInit();
            // Freezing allows the image to be used from other threads, and OnLoad releases the
            // file once it is read.
            b.Freeze();
            return b;
        }
        catch (Exception ex) { Log.Error("fundo", ex); return null; }
    }

    /// <summary>Copia a imagem escolhida para a pasta do Solsavik — assim o fundo não some quando o arquivo original sumir. Lança exceção se o arquivo não for uma imagem que abra.</summary>
    public static void SetBackground(string source)
    {
        var ext = Path.GetExtension(source).ToLowerInvariant();
        Directory.CreateDirectory(Config.HomeDir);
        // A tick-based name gives every copy a fresh path, so a cached image of the old file is
        // never reused.
        var dest = Path.Combine(Config.HomeDir, $"fundo-{DateTime.Now.Ticks}{ext}");
        File.Copy(source, dest, true);
        try
        {
            var b = new System.Windows.Media.Imaging.BitmapImage();
            b.BeginInit();
            b.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // Only a 64-pixel-wide decode is needed to confirm that the file opens as an image.
            b.DecodePixelWidth = 64;
            b.UriSource = new Uri(dest);
            b.EndInit();
        }
        catch
        {
            // The invalid copy is removed before rethrowing, so no stray file stays behind.
            try { File.Delete(dest); } catch { }
            throw new InvalidDataException("Esse arquivo não é uma imagem que o Solsavik consiga abrir.");
        }
        // Older copies are removed only after the new one is validated, and the new copy is kept.
        DeleteOldBackgrounds(dest);
        Config.Settings.BackgroundImage = dest;
        Config.Save();
        Changed?.Invoke();
    }

    public static void ClearBackground()
    {
        // The path is cleared before the files are deleted, so the setting never points at a
        // removed file.
        Config.Settings.BackgroundImage = "";
        Config.Save();
        DeleteOldBackgrounds(null);
        Changed?.Invoke();
    }

    public static void SetDim(double v)
    {
        // Dimming is capped at 0.95, so the background is never fully hidden; for example, 1.2 is
        // saved as 0.95.
        Config.Settings.BackgroundDim = Math.Clamp(v, 0, 0.95);
        Config.Save();
        Changed?.Invoke();
    }

    private static void DeleteOldBackgrounds(string? keep)
    {
        try
        {
            // Deletion is best effort; locked files or a missing folder are skipped silently.
            foreach (var f in Directory.EnumerateFiles(Config.HomeDir, "fundo-*"))
                if (!string.Equals(f, keep, StringComparison.OrdinalIgnoreCase)) { try { File.Delete(f); } catch { } }
        }
        catch { }
    }
}
