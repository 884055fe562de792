/*
 * Groups image files that were found to be duplicates, and turns the group's match type,
 * similarity and per-file flags into scores and display text for review. Files is assigned once at
 * construction. Its init accessor subscribes to each file's PropertyChanged. File_PropertyChanged
 * then maps each file-level change to the group-level values computed from it and re-raises them
 * through OnPropertyChanged. Nothing here is cached: every computed property re-reads Files, so a
 * bound view only needs the notification to refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ImageTwinPro.Core.Models;

public sealed class DuplicateGroup : INotifyPropertyChanged
{
    public required string Key { get; init; }

    private IReadOnlyList<ImageFileInfo> _files = Array.Empty<ImageFileInfo>();

    public required IReadOnlyList<ImageFileInfo> Files
    {
        get => _files;
        init
        {
            // A null list becomes an empty array, so Count and the LINQ-based properties never see
            // null.
            _files = value ?? Array.Empty<ImageFileInfo>();
            // Hooks each file once at construction; file-level changes only reach the group's
            // bindings through these subscriptions.
            foreach (var file in _files)
                file.PropertyChanged += File_PropertyChanged;
        }
    }

    /// <summary>0–100 orientativo: 100 = mismos SHA-256.</summary>
    public double GroupSimilarity { get; init; } = 100;

    /// <summary>
    /// The text properties test IsExact before IsExifMatch, so when both are set the group is shown
    /// as an exact copy.
    /// </summary>
    public bool IsExact { get; init; }
    public bool IsExifMatch { get; init; }

    /// <summary>Solo coincidencias EXIF: 0–100 entre fotos con metadatos comparables.</summary>
    public double? ExifSimilarityPercent { get; set; }

    /// <summary>
    /// Used only inside ExifMatchDetail; setting it raises no change notification.
    /// </summary>
    public int ExifComparableFiles { get; set; }

    public bool HasExifComparison => ExifSimilarityPercent.HasValue;

    public string ExifMatchText =>
        ExifSimilarityPercent is { } p ? $"EXIF {p:0}%" : "EXIF —";

    public string ExifMatchDetail =>
        ExifSimilarityPercent is { } p
            ? $"Coincidencia EXIF estimada: {p:0.#} % entre {ExifComparableFiles} archivos con metadatos."
            : "No hay suficientes metadatos EXIF comparables en este grupo.";

    public int Count => Files.Count;

    public long RecoverableBytes
    {
        get
        {
            // An EXIF match is only a hint that two photos may be the same, so no space is counted
            // as recoverable.
            if (IsExifMatch)
                return 0;

            // The kept file is the recommended one, or the first file if none is flagged. For
            // example, with files of 2, 3 and 4 MB, the 4 MB file recommended and the 2 MB file
            // pinned, the recoverable total is 3 MB.
            var keep = Files.FirstOrDefault(file => file.IsRecommendedKeep) ?? Files.FirstOrDefault();
            return keep is null
                ? 0
                : Files.Where(file => !ReferenceEquals(file, keep) && !file.IsPinnedKeep && !file.IsProtected).Sum(file => file.Length);
        }
    }

    public string RecoverableText => IsExifMatch ? "Revisión manual" : ImageFileInfo.FormatBytes(RecoverableBytes);

    public string GroupTypeText => IsExact
        ? "COPIAS EXACTAS"
        : IsExifMatch
            ? $"EXIF {GroupSimilarity:0.0} %"
            : $"SIMILITUD {GroupSimilarity:0.0} %";

    /// <summary>0 = mejores grupos (exactos); 4 = revisar primero (poca similitud).</summary>
    public int ReviewPriority
    {
        // Lower numbers are safer groups. For example, a non-exact, non-EXIF group at 93.5 % gets
        // 2, below 97 but at least 92. EXIF matches rank with the weakest groups.
        get
        {
            if (IsExact)
                return 0;
            if (IsExifMatch)
                return 4;
            if (GroupSimilarity >= 97)
                return 1;
            if (GroupSimilarity >= 92)
                return 2;
            if (GroupSimilarity >= 85)
                return 3;
            return 4;
        }
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this reads as EXIF, or (not exact and below 92 %).
    /// </summary>
    public bool NeedsReview => IsExifMatch || !IsExact && GroupSimilarity < 92;

    /// <summary>Icono por prioridad al revisar.</summary>
    public string RiskGlyph => ReviewPriority switch
    {
        0 => "●",
        1 => "●",
        2 => "●",
        3 => "▲",
        _ => "!"
    };

    /// <summary>
    /// Keyed on ReviewPriority, while ReviewRiskText repeats the same 97/92/85 cut-offs on
    /// GroupSimilarity directly. Changing a threshold means changing both.
    /// </summary>
    public string RiskTierText => ReviewPriority switch
    {
        0 => "VERDE · SHA-256",
        1 => "VERDE · MUY ALTA",
        2 => "AZUL · ALTA",
        3 => "AMARILLO · MEDIA",
        _ => "ROJO · REVISAR"
    };

    public string ReviewRiskText
    {
        get
        {
            if (IsExact)
                return "CONFIRMADO";
            if (IsExifMatch)
                return "REVISIÓN MANUAL";

            return GroupSimilarity switch
            {
                >= 97 => "MUY ALTA",
                >= 92 => "ALTA",
                >= 85 => "MEDIA",
                _ => "REVISAR"
            };
        }
    }

    public string ReviewRiskDetail => IsExact
        ? "SHA-256 confirma contenido binario idéntico."
        : IsExifMatch
            ? "Los metadatos EXIF son una pista; no prueban que sea la misma fotografía."
            : $"Confianza visual orientativa basada en las huellas perceptuales del grupo ({GroupSimilarity:0.0} %).";

    public string CountText => $"{Count:N0} archivos";

    public int SelectedCount => Files.Count(f => f.IsSelectedForDeletion);

    public long SelectedBytes => Files.Where(f => f.IsSelectedForDeletion).Sum(f => f.Length);

    public string SelectedSummary => SelectedCount == 0
        ? "Sin archivos marcados"
        : $"{SelectedCount:N0} marcados · {ImageFileInfo.FormatBytes(SelectedBytes)}";

    public string RecommendedFileName =>
        Files.FirstOrDefault(f => f.IsRecommendedKeep)?.FileName ?? Files.FirstOrDefault()?.FileName ?? "—";

    /// <summary>
    /// Falls back to the best score in the group when no file is flagged as the recommended keep,
    /// and to 0 when the group is empty.
    /// </summary>
    public double RecommendedQualityScore =>
        Files.FirstOrDefault(f => f.IsRecommendedKeep)?.QualityScore
        ?? (Files.Count > 0 ? Files.Max(f => f.QualityScore) : 0);

    /// <summary>
    /// A score of 0 or below, which includes the empty-group case, is shown as a dash instead of a
    /// number.
    /// </summary>
    public string RecommendedQualityText => RecommendedQualityScore <= 0
        ? "⭐ —"
        : $"⭐ {RecommendedQualityScore:0}/100";

    /// <summary>Diferencia orientativa de calidad entre la mejor y la peor copia del grupo.</summary>
    public double QualitySpread
    {
        get
        {
            if (Files.Count == 0)
                return 0;
            var scores = Files.Select(f => f.QualityScore).ToList();
            // For example, scores of 62, 70 and 81 give a spread of 19, which QualitySpreadText
            // reports as a difference; anything under 8 points counts as similar.
            return scores.Max() - scores.Min();
        }
    }

    public string QualitySpreadText => QualitySpread < 8
        ? "Calidad similar"
        : $"Diferencia de calidad {QualitySpread:0} pts";

    /// <summary>
    /// Only four file properties are handled, and each branch re-raises just the group values
    /// derived from that property. A new derived property must be added to the right branch, or
    /// bound views will show stale values.
    /// </summary>
    private void File_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ImageFileInfo.IsSelectedForDeletion))
        {
            OnPropertyChanged(nameof(SelectedCount));
            OnPropertyChanged(nameof(SelectedBytes));
            OnPropertyChanged(nameof(SelectedSummary));
            return;
        }

        if (e.PropertyName == nameof(ImageFileInfo.IsRecommendedKeep))
        {
            OnPropertyChanged(nameof(RecommendedFileName));
            OnPropertyChanged(nameof(RecommendedQualityScore));
            OnPropertyChanged(nameof(RecommendedQualityText));
            OnPropertyChanged(nameof(RecoverableBytes));
            OnPropertyChanged(nameof(RecoverableText));
            return;
        }

        if (e.PropertyName is nameof(ImageFileInfo.IsPinnedKeep) or nameof(ImageFileInfo.IsProtected))
        {
            OnPropertyChanged(nameof(RecoverableBytes));
            OnPropertyChanged(nameof(RecoverableText));
            return;
        }

        if (e.PropertyName == nameof(ImageFileInfo.QualityScore))
        {
            OnPropertyChanged(nameof(RecommendedQualityScore));
            OnPropertyChanged(nameof(RecommendedQualityText));
            OnPropertyChanged(nameof(QualitySpread));
            OnPropertyChanged(nameof(QualitySpreadText));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// All calls in this class pass an explicit nameof, so the CallerMemberName default is not
    /// relied on.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
