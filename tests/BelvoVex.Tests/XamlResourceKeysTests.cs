using System.Text.RegularExpressions;

namespace BelvoVex.Tests;

/// <summary>
/// 창이 열릴 때에야 드러나는 빠진 리소스 키를 찾는다: XAML 이 쓰는 StaticResource·DynamicResource 키와
/// 코드가 FindResource·TryFindResource·Resources["…"] 로 찾는 키는 그 창의 XAML 이나 App.xaml 에 있거나 코드가 넣어야 한다.
/// </summary>
public sealed class XamlResourceKeysTests
{
    private static readonly Regex _use = new(@"\{(?:Static|Dynamic)Resource\s+(?:ResourceKey=)?([\w.:]+)\s*\}");
    private static readonly Regex _key = new(@"x:Key=""([^""]+)""");
    private static readonly Regex _class = new(@"x:Class=""([\w.]+)""");
    private static readonly Regex _lookup = new(@"(?:TryFindResource|FindResource)\(\s*""([^""]+)""|Resources\s*\[\s*""([^""]+)""\s*\](?!\s*=[^=])");
    private static readonly Regex _added = new(@"Resources\s*\[\s*""([^""]+)""\s*\]\s*=[^=]|Resources\.Add\(\s*""([^""]+)""");
    private static readonly Regex _partial = new(@"partial\s+class\s+(\w+)");

    private static string sourceRoot()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var src = Path.Combine(dir.FullName, "001_Windows", "src");
            if (Directory.Exists(src))
                return src;
        }
        throw new DirectoryNotFoundException("001_Windows/src");
    }

    private static IEnumerable<string> values(Regex regex, string text)
        => regex.Matches(text).Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);

    [Fact]
    public void everyResourceKeyIsDefinedWhereItIsLookedUp()
    {
        var root = sourceRoot();
        var xamls = Directory.GetFiles(root, "*.xaml", SearchOption.AllDirectories)
            .ToDictionary(i => i, File.ReadAllText);
        var codes = Directory.GetFiles(root, "*.cs", SearchOption.AllDirectories)
            .ToDictionary(i => i, File.ReadAllText);

        var shared = values(_key, xamls.Single(i => i.Key.EndsWith("App.xaml")).Value).ToHashSet();
        shared.UnionWith(codes.Values.SelectMany(i => values(_added, i)));

        var missing = new List<string>();
        foreach (var (path, text) in xamls)
        {
            var own = values(_key, text).ToHashSet();
            missing.AddRange(values(_use, text).Where(k => !own.Contains(k) && !shared.Contains(k))
                .Select(k => $"{Path.GetRelativePath(root, path)}: {k}"));
        }

        // 코드가 찾는 키: 그 클래스의 XAML(x:Class) 이나 App.xaml 에 있어야 한다.
        foreach (var (path, text) in codes)
        {
            var classes = values(_partial, text).ToHashSet();
            var own = xamls.Values
                .Where(x => _class.Match(x) is { Success: true } m && classes.Contains(m.Groups[1].Value.Split('.').Last()))
                .SelectMany(x => values(_key, x))
                .ToHashSet();
            missing.AddRange(values(_lookup, text).Where(k => !own.Contains(k) && !shared.Contains(k))
                .Select(k => $"{Path.GetRelativePath(root, path)}: {k}"));
        }

        Assert.Empty(missing);
    }
}
