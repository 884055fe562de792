/*
 * Translates UI text whose source language is Spanish into the current language and writes the
 * results into WPF element trees. Initialize must run first: it resolves the requested code, with
 * "auto" mapped to the Windows UI language, into CurrentLanguageCode and sets the process
 * cultures. Every later call reads that shared code. Translate first maps any known translation
 * back to its Spanish key, so text already shown in another language can be translated again.
 * TranslateDynamic adds regex rewriting for text not found word for word, and Apply walks the
 * logical tree and assigns translations to unbound text properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Text.RegularExpressions;

namespace ImageTwinPro.App.Services;

public static partial class LocalizationService
{
    private static IReadOnlyDictionary<string, Dictionary<string, string>> Languages => LanguagesLazy.Value;

    public static void Initialize(string requestedLanguage)
    {
        RequestedLanguageCode = NormalizeRequestedCode(requestedLanguage);
        // Codes other than "auto" are already limited to the four supported ones by
        // NormalizeRequestedCode.
        CurrentLanguageCode = RequestedLanguageCode == "auto" ? DetectWindowsLanguage() : RequestedLanguageCode;
        var culture = CurrentLanguageCode switch
        {
            "es" => "es-ES",
            "fr" => "fr-FR",
            "de" => "de-DE",
            _ => "en-US"
        };
        // If the lookup or any assignment throws, the language drops to English, but any culture
        // assigned before the failure stays set.
        try
        {
            var ci = System.Globalization.CultureInfo.GetCultureInfo(culture);
            System.Globalization.CultureInfo.CurrentUICulture = ci;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = ci;
            System.Globalization.CultureInfo.CurrentCulture = ci;
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = ci;
        }
        catch
        {
            CurrentLanguageCode = "en";
        }
    }

    public static string DetectWindowsLanguage() => WindowsLanguageCode;

    private static string GetInitialWindowsLanguage()
    {
        var code = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
        // Other UI languages, such as "pt", fall back to "en".
        return code is "es" or "en" or "fr" or "de" ? code : "en";
    }

    public static string Translate(string source)
    {
        // Null becomes empty, and text that is only whitespace is returned unchanged.
        if (string.IsNullOrWhiteSpace(source)) return source ?? string.Empty;
        var canonical = Canonicalize(source);
        // Spanish keys are the source text, so the canonical form is already the answer.
        if (CurrentLanguageCode == "es") return canonical;
        // A missing table or key yields the Spanish key rather than the original input.
        return Languages.TryGetValue(CurrentLanguageCode, out var dict) && dict.TryGetValue(canonical, out var value) ? value : canonical;
    }

    private static string Canonicalize(string source)
    {
        // A linear scan of every table in which the first ordinal value match wins. Text found in
        // no table is treated as already Spanish and returned as is.
        foreach (var table in Languages.Values)
        {
            foreach (var pair in table)
                if (string.Equals(pair.Value, source, StringComparison.Ordinal)) return pair.Key;
        }
        return source;
    }

    public static string TranslateFormat(string source, params object[] args) =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, Translate(source), args);
    public static string TranslateDynamic(string value)
    {
        if (string.IsNullOrEmpty(value) || CurrentLanguageCode == "es") return value ?? string.Empty;
        var exact = Translate(value);
        // If a translation happens to equal its input, it falls through to the pattern pass.
        if (!string.Equals(exact, value, StringComparison.Ordinal)) return exact;

        var patterns = CurrentLanguageCode switch
        {
            "en" => DynamicEn,
            "fr" => DynamicFr,
            "de" => DynamicDe,
            _ => Array.Empty<(string Pattern, string Replacement)>()
        };

        foreach (var item in patterns)
        {
            var match = Regex.Match(value, item.Pattern, RegexOptions.CultureInvariant);
            // Only the first matching pattern is used, but Regex.Replace rewrites every occurrence
            // of it in the value.
            if (match.Success) return Regex.Replace(value, item.Pattern, item.Replacement, RegexOptions.CultureInvariant);
        }

        return value;
    }

    public static void Apply(Window window)
    {
        window.Title = Translate(window.Title);
        ApplyRecursive(window);
    }

    public static void ApplyElement(DependencyObject root) => ApplyRecursive(root);

    private static void ApplyRecursive(DependencyObject root)
    {
        // Elements with a bound value are skipped so a translation never overwrites a binding; that
        // includes a TextBlock made of bound Runs, whose Text setter would replace them.
        // Only one content-like property is translated per element, checked in this order.
        if (root is TextBlock textBlock && BindingOperations.GetBindingExpression(textBlock, TextBlock.TextProperty) is null
            && !textBlock.Inlines.OfType<Run>().Any(run => BindingOperations.GetBindingExpression(run, Run.TextProperty) is not null))
            textBlock.Text = Translate(textBlock.Text);
        else if (root is HeaderedContentControl headered && headered.Header is string header && BindingOperations.GetBindingExpression(headered, HeaderedContentControl.HeaderProperty) is null)
            headered.Header = Translate(header);
        else if (root is HeaderedItemsControl headeredItems && headeredItems.Header is string itemsHeader && BindingOperations.GetBindingExpression(headeredItems, HeaderedItemsControl.HeaderProperty) is null)
            headeredItems.Header = Translate(itemsHeader);
        else if (root is ContentControl contentControl && contentControl.Content is string content && BindingOperations.GetBindingExpression(contentControl, ContentControl.ContentProperty) is null)
            contentControl.Content = Translate(content);

        // Tooltips are checked separately from the content chain above, so an element can have
        // both translated.
        if (root is FrameworkElement element && element.ToolTip is string toolTip && BindingOperations.GetBindingExpression(element, ToolTipService.ToolTipProperty) is null)
            element.ToolTip = Translate(toolTip);

        if (root is DataGrid grid)
        {
            // Column headers are translated only when they are plain strings, and no binding check
            // is made here.
            foreach (DataGridColumn column in grid.Columns)
                if (column.Header is string columnHeader)
                    column.Header = Translate(columnHeader);
        }

        // Logical children that are not DependencyObjects, such as string content, are skipped
        // because their parent's property already handled them.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            ApplyRecursive(child);
    }

    private static string NormalizeRequestedCode(string? code)
    {
        var lower = (code ?? "auto").Trim().ToLowerInvariant();
        // For example, " FR " becomes "fr", while null or "it" becomes "auto".
        return lower is "auto" or "es" or "en" or "fr" or "de" ? lower : "auto";
    }
}
