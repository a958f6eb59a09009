using System;


namespace Lanrenor
{
    // 공용 문구 번역 - 앱이 시작할 때 translator를 연결함(App.OnStartup)
    public static class Localize
    {
        // (키, 인자) → 번역된 문장. 번역이 없으면 키를 그대로 돌려줌
        public static Func<string, object[], string>? translator;

        // 키의 번역을 돌려줌. 번역기가 없거나 번역이 없으면 기본 문구를 씀
        public static string t(string key, string fallback, params object[] args)
        {
            Func<string, object[], string>? tr = translator;
            if (tr != null)
            {
                string text = tr(key, args);
                if (!string.IsNullOrEmpty(text) && text != key) return text;
            }
            if (args.Length == 0) return fallback;
            try { return string.Format(fallback, args); }
            catch (FormatException) { return fallback; }
        }
    }
}
