/*
 * Estimates a 0–100 quality score for an image file from five sub-scores: resolution, sharpness,
 * file format, bytes per pixel, and whether EXIF data is present. Missing inputs get fixed
 * middling values instead of failing. The weighted sum is then lowered for small images, rounded
 * and clamped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ImageTwinPro.Core.Models;

namespace ImageTwinPro.Core.Services;

/// <summary>
/// Puntuación orientativa de calidad (0–100) combinando nitidez, resolución, formato y compresión.
/// No sustituye la recomendación automática ni el juicio humano.
/// </summary>
public static class ImageQualityEvaluator
{
    private static readonly HashSet<string> HighFidelityFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        ".tif", ".tiff", ".png", ".bmp", ".dib", ".jxr", ".wdp", ".hdp",
        ".crw", ".cr2", ".cr3", ".nef", ".arw", ".dng", ".orf", ".raf", ".rw2", ".pef", ".raw", ".x3f"
    };

    private static readonly HashSet<string> ModernPhotoFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        ".heic", ".heif", ".avif", ".webp"
    };

    public static double Evaluate(ImageFileInfo file)
    {
        double resolution = ResolutionScore(file);
        // A sharpness of 0 or below is treated as not measured and scored as a neutral 55.
        double sharpness = file.SharpnessScore > 0 ? Math.Clamp(file.SharpnessScore, 0, 100) : 55;
        double format = FormatScore(file.FullPath);
        double density = DataDensityScore(file);
        double exif = file.HasExif ? 100 : 35;

        // The weights add up to 1.0. For example, a 12 MP, 3,000,000-byte JPEG with sharpness 70
        // and EXIF scores 80.96·0.32 + 70·0.31 + 80·0.14 + 82·0.13 + 100·0.10 ≈ 79.5.
        double quality =
            resolution * 0.32 +
            sharpness * 0.31 +
            format * 0.14 +
            density * 0.13 +
            exif * 0.10;

        // Penaliza miniaturas muy pequeñas aunque tengan buen bitrate.
        if (file.PixelWidth > 0 && file.PixelHeight > 0)
        {
            // The penalty applies only when both dimensions are known; it is based on the longer
            // side.
            int maxSide = Math.Max(file.PixelWidth, file.PixelHeight);
            if (maxSide < 800)
                quality -= 18;
            else if (maxSide < 1280)
                quality -= 9;
        }

        // Rounds to one decimal first, then clamps, since the penalties can push the result below
        // 0.
        return Math.Clamp(Math.Round(quality, 1), 0, 100);
    }

    private static double ResolutionScore(ImageFileInfo file)
    {
        // Unknown dimensions score 30, below the 35 floor of any measured image.
        if (file.PixelCount <= 0)
            return 30;

        // Referencia: 24 MP ≈ máxima calidad útil para comparar fotos.
        double normalized = Math.Clamp(file.Megapixels / 24.0, 0, 1);
        // Curva algo más permisiva en rangos bajos (muchos móviles/WhatsApp).
        double curved = Math.Sqrt(normalized);
        // The result runs from 35 to 100. For example, 6 MP gives sqrt(0.25) = 0.5, so 67.5; 24 MP
        // and above give 100.
        return 35 + curved * 65;
    }

    private static double FormatScore(string path)
    {
        // Matching ignores case. Files with no extension or an unlisted one fall through to 70.
        string ext = Path.GetExtension(path);

        if (HighFidelityFormats.Contains(ext))
            return 100;
        if (ModernPhotoFormats.Contains(ext))
            return 88;
        if (ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".jpe", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".jfif", StringComparison.OrdinalIgnoreCase))
            return 80;
        if (ext.Equals(".gif", StringComparison.OrdinalIgnoreCase))
            return 55;

        return 70;
    }

    private static double DataDensityScore(ImageFileInfo file)
    {
        if (file.PixelCount <= 0 || file.Length <= 0)
            return 45;

        // Bytes por píxel: alto = poca compresión = más detalle retenido.
        double bytesPerPixel = file.Length / (double)file.PixelCount;

        // For example, 3,000,000 bytes over 12 million pixels is 0.25 bytes per pixel, which lands
        // in the 0.12–0.30 band and scores 82.
        if (bytesPerPixel < 0.03) return 28;
        if (bytesPerPixel < 0.06) return 45;
        if (bytesPerPixel < 0.12) return 65;
        if (bytesPerPixel < 0.30) return 82;
        if (bytesPerPixel < 1.20) return 94;
        return 100;
    }
}
