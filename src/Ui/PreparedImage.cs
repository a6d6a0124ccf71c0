/*
 * Immutable record holding an image's bytes, MIME type, thumbnail and dimensions.
 */
using System.Windows.Media.Imaging;

namespace Solsavik.Ui;

/// <summary>
/// Record equality compares Data and Thumb by reference, not content.
/// </summary>
public sealed record PreparedImage(
    byte[] Data,
    string Mime,
    BitmapSource Thumb,
    int Width,
    int Height);
