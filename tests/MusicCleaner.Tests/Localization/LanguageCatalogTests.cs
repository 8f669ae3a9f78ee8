using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using MusicCleaner.Localization;

namespace MusicCleaner.Tests.Localization;

/// <summary>
/// Switching the culture changes what every other test reads from the catalog, so these tests
/// run alone.
/// </summary>
[CollectionDefinition(nameof(LanguageCatalogCollection), DisableParallelization = true)]
public class LanguageCatalogCollection
{
}

/// <summary>
/// Checks the shipped catalogs (Localization/*.json in the test output, copied there from the app
/// project) against the keys the source of the three parts names.
/// </summary>
[Collection(nameof(LanguageCatalogCollection))]
public class LanguageCatalogTests
{
    private static readonly Regex KeyShape = new(@"^[a-z][a-z0-9_]*(\.[a-z0-9_]+)+$", RegexOptions.Compiled);
    private static readonly string[] SourceFolders = ["MusicCleaner", "MusicCleaner.Infrastructure", "MusicCleaner.Core"];

    private static readonly Lazy<SourceKeys> Keys = new(ScanSource);

    [Fact]
    public void EveryKeyTheCodeNames_HasTextInBothCatalogs()
    {
        foreach (var culture in new[] { "en-US", "zh-CN" })
        {
            var catalog = LoadCatalog(culture);
            var missing = Keys.Value.Named
                .Where(key => !(catalog.TryGetValue(key, out var text) && !string.IsNullOrEmpty(text))
                    // A prefix the code composes keys from ($"{keyPrefix}.title") is present when
                    // the catalog holds keys under it.
                    && !catalog.Keys.Any(catalogKey => catalogKey.StartsWith(key + ".", StringComparison.Ordinal)))
                .Order(StringComparer.Ordinal)
                .ToList();

            Assert.True(missing.Count == 0, $"{culture}.json lacks: {string.Join(", ", missing)}");
        }
    }

    [Fact]
    public void EveryFormatKey_FitsTheArgumentsItsCallersPass()
    {
        foreach (var culture in new[] { "en-US", "zh-CN" })
        {
            var catalog = LoadCatalog(culture);
            var misfits = new List<string>();
            foreach (var (key, argumentCount) in Keys.Value.FormatCalls)
            {
                if (!catalog.TryGetValue(key, out var text))
                {
                    continue;
                }

                try
                {
                    // Format throws when a placeholder is past the arguments.
                    _ = string.Format(text, new object[argumentCount]);
                }
                catch (FormatException)
                {
                    misfits.Add($"{key} ({argumentCount} arguments): {text}");
                }
            }

            Assert.True(misfits.Count == 0, $"{culture}.json: {string.Join("; ", misfits.Distinct())}");
        }
    }

    [Fact]
    public void SetCulture_Chinese_GetReturnsTheChineseText()
    {
        try
        {
            LanguageCatalog.SetCulture("zh-CN");

            Assert.Equal("zh-CN", LanguageCatalog.CurrentCulture);
            Assert.Equal(LoadCatalog("zh-CN")["settings.window.title"], LanguageCatalog.Get("settings.window.title"));
        }
        finally
        {
            LanguageCatalog.SetCulture("en-US");
        }
    }

    [Fact]
    public void SetCulture_UnknownCulture_FallsBackToEnglish()
    {
        try
        {
            LanguageCatalog.SetCulture("zh-CN");
            LanguageCatalog.SetCulture("fr-FR");

            Assert.Equal("en-US", LanguageCatalog.CurrentCulture);
            Assert.Equal(LoadCatalog("en-US")["settings.window.title"], LanguageCatalog.Get("settings.window.title"));
        }
        finally
        {
            LanguageCatalog.SetCulture("en-US");
        }
    }

    private static Dictionary<string, string> LoadCatalog(string culture)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Localization", $"{culture}.json");
        return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))!;
    }

    /// <summary>
    /// The rules that find the keys, over every .cs file of the three parts:
    /// 1. A key is a plain string literal shaped like "word.word" (lower case, digits, underscores).
    /// 2. Inside a LanguageCatalog.Get/Format call (ternaries included) it is always a key.
    /// 3. As the first argument of a DiagnosticsLog call it is a log event name, and inside a
    ///    Path call a file name, not a key.
    /// 4. Anywhere else (tables, switches, wrappers such as SetContextMenuItemState, Validate
    ///    results) it is a key when its first word starts some key of rule 2; that leaves out host
    ///    and file names.
    /// 5. A Format call passes its arguments after the key; a single new object[] { … } counts as
    ///    its elements. Keys that reach Format only through a variable are not checked here.
    /// </summary>
    private static SourceKeys ScanSource()
    {
        var root = FindRepositoryRoot();
        var direct = new HashSet<string>(StringComparer.Ordinal);
        var elsewhere = new HashSet<string>(StringComparer.Ordinal);
        var formatCalls = new List<(string Key, int ArgumentCount)>();

        var files = SourceFolders
            .SelectMany(folder => Directory.EnumerateFiles(Path.Combine(root, folder), "*.cs", SearchOption.AllDirectories))
            .Where(path => !path.Split(Path.DirectorySeparatorChar).Any(part => part is "bin" or "obj"));
        foreach (var file in files)
        {
            var tree = CSharpSyntaxTree.ParseText(File.ReadAllText(file));
            foreach (var literal in tree.GetRoot().DescendantNodes().OfType<LiteralExpressionSyntax>())
            {
                if (!literal.IsKind(SyntaxKind.StringLiteralExpression) || !KeyShape.IsMatch(literal.Token.ValueText))
                {
                    continue;
                }

                var key = literal.Token.ValueText;
                var call = literal.FirstAncestorOrSelf<InvocationExpressionSyntax>();
                var callee = call?.Expression.ToString() ?? string.Empty;
                if (IsCatalogCall(callee))
                {
                    direct.Add(key);
                }
                else if (!(callee.StartsWith("DiagnosticsLog.", StringComparison.Ordinal)
                    && call!.ArgumentList.Arguments.FirstOrDefault()?.Expression == literal)
                    && !callee.StartsWith("Path.", StringComparison.Ordinal))
                {
                    elsewhere.Add(key);
                }
            }

            foreach (var call in tree.GetRoot().DescendantNodes().OfType<InvocationExpressionSyntax>())
            {
                var arguments = call.ArgumentList.Arguments;
                if (!call.Expression.ToString().EndsWith("LanguageCatalog.Format", StringComparison.Ordinal) || arguments.Count == 0)
                {
                    continue;
                }

                var argumentCount = arguments.Count == 2 && ArrayElements(arguments[1].Expression) is { } elements
                    ? elements
                    : arguments.Count - 1;
                formatCalls.AddRange(arguments[0].DescendantNodesAndSelf()
                    .OfType<LiteralExpressionSyntax>()
                    .Where(literal => KeyShape.IsMatch(literal.Token.ValueText))
                    .Select(literal => (literal.Token.ValueText, argumentCount)));
            }
        }

        var namespaces = direct.Select(key => key.Split('.')[0]).ToHashSet(StringComparer.Ordinal);
        var named = direct.Concat(elsewhere.Where(key => namespaces.Contains(key.Split('.')[0]))).ToHashSet(StringComparer.Ordinal);
        Assert.NotEmpty(direct);
        return new SourceKeys(named, formatCalls);
    }

    private static bool IsCatalogCall(string callee) =>
        callee.EndsWith("LanguageCatalog.Get", StringComparison.Ordinal)
        || callee.EndsWith("LanguageCatalog.Format", StringComparison.Ordinal);

    private static int? ArrayElements(ExpressionSyntax expression) => expression switch
    {
        ArrayCreationExpressionSyntax { Initializer: { } initializer } => initializer.Expressions.Count,
        ImplicitArrayCreationExpressionSyntax implicitArray => implicitArray.Initializer.Expressions.Count,
        _ => null
    };

    private static string FindRepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "MusicCleaner.sln")))
        {
            directory = directory.Parent;
        }

        return directory?.FullName ?? throw new DirectoryNotFoundException("MusicCleaner.sln not found above the test output.");
    }

    private sealed record SourceKeys(IReadOnlySet<string> Named, IReadOnlyList<(string Key, int ArgumentCount)> FormatCalls);
}
