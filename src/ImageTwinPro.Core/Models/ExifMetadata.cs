/*
 * Holds camera and shot metadata read from a photo. It formats each field for display, with a dash
 * or placeholder when the field is missing. It also builds a normalized signature so that metadata
 * from different files can be compared as plain strings.
 */
using System;
using System.Globalization;
using System.Linq;

namespace ImageTwinPro.Core.Models;

public sealed class ExifMetadata
{
    public string CameraMake { get; init; } = string.Empty;
    public string CameraModel { get; init; } = string.Empty;
    public string LensModel { get; init; } = string.Empty;
    public DateTime? DateTaken { get; init; }
    public int? Iso { get; init; }
    public double? ExposureSeconds { get; init; }
    public double? FNumber { get; init; }
    public double? FocalLengthMm { get; init; }
    public int Orientation { get; init; } = 1;
    public bool HasGps { get; init; }

    /// <summary>
    /// Orientation is left out because it defaults to 1, and counting it would make every instance
    /// look populated.
    /// </summary>
    public bool HasUsefulData =>
        !string.IsNullOrWhiteSpace(CameraMake) ||
        !string.IsNullOrWhiteSpace(CameraModel) ||
        !string.IsNullOrWhiteSpace(LensModel) ||
        DateTaken is not null ||
        Iso is not null ||
        ExposureSeconds is not null ||
        FNumber is not null ||
        FocalLengthMm is not null ||
        HasGps;

    public string CameraText
    {
        get
        {
            // Blank parts are dropped before joining, so a missing make leaves no leading space.
            var parts = new[] { CameraMake, CameraModel }
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s.Trim());
            var text = string.Join(" ", parts);
            return string.IsNullOrWhiteSpace(text) ? "Sin datos de cámara" : text;
        }
    }

    public string DateTakenText => DateTaken?.ToString("dd/MM/yyyy HH:mm:ss") ?? "—";

    public string ExposureText
    {
        get
        {
            if (ExposureSeconds is null || ExposureSeconds.Value <= 0)
                return "—";

            double seconds = ExposureSeconds.Value;
            // Long exposures are shown in seconds, for example 2.5 s. Short ones become a rounded
            // reciprocal: 0.004 s gives 1/250 s.
            return seconds >= 1
                ? $"{seconds:0.###} s"
                : $"1/{Math.Max(1, (int)Math.Round(1 / seconds))} s";
        }
    }

    public string ApertureText => FNumber is not null ? $"f/{FNumber.Value:0.#}" : "—";

    public string IsoText => Iso is not null ? $"ISO {Iso.Value}" : "—";

    public string FocalLengthText => FocalLengthMm is not null
        ? $"{FocalLengthMm.Value:0.#} mm"
        : "—";

    public string LensText => !string.IsNullOrWhiteSpace(LensModel) ? LensModel.Trim() : "—";

    public string GpsText => HasGps ? "GPS presente" : "Sin GPS";

    /// <summary>Huella estable para comparar cámaras y ajustes entre archivos.</summary>
    public string ComparisonSignature
    {
        get
        {
            const char sep = '|';
            // Exposure time and GPS are not included. Missing fields become empty strings but keep
            // their slot between separators, so fields never shift position. Decimals use the
            // invariant culture so the text does not change with locale.
            var fields = new[]
            {
                Normalize(CameraMake),
                Normalize(CameraModel),
                Normalize(LensModel),
                DateTaken?.ToString("yyyyMMddHHmmss") ?? string.Empty,
                Iso?.ToString() ?? string.Empty,
                FNumber?.ToString("0.###", CultureInfo.InvariantCulture) ?? string.Empty,
                FocalLengthMm?.ToString("0.###", CultureInfo.InvariantCulture) ?? string.Empty
            };
            return string.Join(sep, fields);
        }
    }

    /// <summary>
    /// Trimming and uppercasing make " eos r6 " and "EOS R6" produce the same signature part.
    /// </summary>
    private static string Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant();
}
