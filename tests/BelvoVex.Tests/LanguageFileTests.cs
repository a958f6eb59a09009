using System.Text;
using System.Text.RegularExpressions;
using BelvoVex.Models;

namespace BelvoVex.Tests;

/// <summary>
/// 기본 언어 파일(Languages/vi-vn.json)이 코드와 XAML 이 찾는 모든 키를 갖고, L.i.f 가 넘기는 인자 수로 채울 수 있는지 본다.
/// 키가 없으면 화면에 키 이름이 그대로 나오고, 인자보다 큰 {n} 은 문구 대신 형식 문자열이 나온다.
/// </summary>
public sealed class LanguageFileTests
{
    private static readonly Regex _literal = new(@"""([A-Z][A-Za-z0-9]*_[A-Za-z0-9_]+)""(?!\s*\+)");
    private static readonly Regex _binding = new(@"\[(\w+)\],\s*Source=\{x:Static \w+:L\.i\}");
    private static readonly Regex _placeholder = new(@"\{(\d+)(?:[,:][^}]*)?\}");
    private static readonly Regex _format = new(@"\bL\.i\.f\s*\(");

    // 번역 키가 아닌 문자열: WPF 템플릿 부품 이름, Win32 창 클래스 이름.
    private static bool isKey(string s) => !s.StartsWith("PART_") && s != "Shell_TrayWnd";

    private static string repoRoot()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "Lanrenor.sln")))
                return dir.FullName;
        throw new DirectoryNotFoundException("Lanrenor.sln");
    }

    private static Dictionary<string, string> load(string root)
    {
        // L 이 읽는 방식 그대로
        Assert.True(norveRio.wJson.deserializeFile(out Dictionary<string, string> map, Path.Combine(root, "001_Windows", "Languages", "vi-vn.json")));
        return map;
    }

    private static IEnumerable<string> files(string root, string pattern)
        => Directory.GetFiles(Path.Combine(root, "001_Windows", "src"), pattern, SearchOption.AllDirectories);

    [Fact]
    public void everyKeyTheCodeAndXamlLookUpIsInTheFile()
    {
        var root = repoRoot();
        var map = load(root);

        var used = files(root, "*.cs").SelectMany(f => _literal.Matches(File.ReadAllText(f)).Select(m => m.Groups[1].Value)).Where(isKey)
            .Concat(files(root, "*.xaml").SelectMany(f => _binding.Matches(File.ReadAllText(f)).Select(m => m.Groups[1].Value)))
            // 실행 중에 이어 붙이는 키: 자동 비고 코드, 콤보 교환 실패 사유, 권한 트리
            .Concat(Enum.GetNames<AutoNote>().Select(n => "AutoNote_" + n))
            .Concat(Enum.GetNames<Utils.ComboExchangeFail>().Select(n => "ComboExchange_Fail" + n))
            .Concat(Permission.tree.Concat(Permission.leaves).Select(n => n.labelKey))
            .ToHashSet();

        Assert.True(map.TryGetValue("Language", out var name) && name.Length > 0);
        Assert.Empty(used.Where(k => !map.ContainsKey(k)).Order());
    }

    [Fact]
    public void everyFormatCallPassesEnoughArguments()
    {
        var root = repoRoot();
        var map = load(root);

        var short_ = new List<string>();
        foreach (var path in files(root, "*.cs"))
        {
            var text = File.ReadAllText(path);
            foreach (Match call in _format.Matches(text))
            {
                var args = arguments(text, call.Index + call.Length);
                foreach (Match m in _literal.Matches(args[0]))
                {
                    if (!map.TryGetValue(m.Groups[1].Value, out var format)) continue;
                    var needed = _placeholder.Matches(format).Select(p => int.Parse(p.Groups[1].Value) + 1).DefaultIfEmpty(0).Max();
                    if (needed > args.Count - 1)
                        short_.Add($"{Path.GetFileName(path)}: {m.Groups[1].Value} needs {needed}, gets {args.Count - 1}");
                }
            }
        }
        Assert.Empty(short_);
    }

    /// <summary>여는 괄호 뒤부터 짝이 맞는 닫는 괄호까지의 최상위 인자들. 문자열 안의 괄호와 쉼표는 건너뛴다.</summary>
    private static List<string> arguments(string text, int start)
    {
        var args = new List<string>();
        var current = new StringBuilder();
        int depth = 0;
        for (int i = start; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '"' || c == '\'' || (c is '$' or '@' && i + 1 < text.Length && text[i + 1] is '"' or '$' or '@'))
            {
                int end = skipString(text, i);
                current.Append(text, i, end - i);
                i = end - 1;
                continue;
            }
            if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}' && depth-- == 0)
            {
                args.Add(current.ToString());
                return args;
            }
            else if (c == ',' && depth == 0)
            {
                args.Add(current.ToString());
                current.Clear();
                continue;
            }
            current.Append(c);
        }
        return args;
    }

    /// <summary>문자열·문자 리터럴 끝 다음 위치. 보간 문자열의 {…} 안에 든 문자열도 건너뛴다.</summary>
    private static int skipString(string text, int i)
    {
        bool verbatim = false, interpolated = false;
        for (; text[i] is '$' or '@'; i++)
        {
            verbatim |= text[i] == '@';
            interpolated |= text[i] == '$';
        }
        char quote = text[i++];
        for (int hole = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (hole > 0)
            {
                if (c == '"' || c == '\'') { i = skipString(text, i) - 1; continue; }
                if (c == '{') hole++;
                else if (c == '}') hole--;
                continue;
            }
            if (interpolated && c == '{')
            {
                if (i + 1 < text.Length && text[i + 1] == '{') i++;
                else hole = 1;
                continue;
            }
            if (!verbatim && c == '\\') { i++; continue; }
            if (c == quote)
            {
                if (verbatim && i + 1 < text.Length && text[i + 1] == '"') { i++; continue; }
                return i + 1;
            }
        }
        return i;
    }
}
