namespace LanrenorDbSetup;

/// <summary>
/// 설치 도구의 기록. --root 가 주어지면 그 아래 log 폴더의 파일에, 없으면 콘솔에 쓴다.
///
/// 비밀번호처럼 addSecret 으로 등록한 문자열은 어느 줄에서든 가린다 — 설치 로그는
/// 지원 요청 때 그대로 전달되는 일이 많다.
/// </summary>
internal static class Log
{
    public const string fileName = "LanrenorDbSetup.log";
    private const string mask = "********";

    private static readonly object _gate = new();
    private static readonly List<string> _secrets = [];
    private static string _verbName = "";
    private static string? _logPath;

    public static void initialize(string verb, string? root)
    {
        lock (_gate)
        {
            _verbName = verb;
            _logPath = string.IsNullOrWhiteSpace(root) ? null : Path.Combine(root, "log", fileName);
        }
    }

    public static void addSecret(string? secret)
    {
        if (string.IsNullOrEmpty(secret))
        {
            return;
        }
        lock (_gate)
        {
            _secrets.Add(secret);
        }
    }

    public static void write(Exception exception, string message)
    {
        write($"{message}{Environment.NewLine}{exception}");
    }

    public static void write(string text)
    {
        lock (_gate)
        {
            foreach (var secret in _secrets)
            {
                text = text.Replace(secret, mask);
            }
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{_verbName}] {text}";

            if (_logPath == null)
            {
                Console.WriteLine(line);
                return;
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
                File.AppendAllText(_logPath, line + Environment.NewLine);
            }
            catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
            {
                // 로그 파일조차 못 쓰는 상황(권한, 잠금)에서도 원인은 남아야 한다.
                Console.Error.WriteLine(line);
            }
        }
    }
}
