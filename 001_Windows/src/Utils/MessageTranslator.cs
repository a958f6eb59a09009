using norveRio;

namespace BelvoVex.Utils;

/// <summary>
/// Translates a member's chat message into the counter's language through the central server
/// (the same signed form post the unified accounts use). Null when it can't be translated.
/// </summary>
public static class MessageTranslator
{
    private const int _requestTimeoutMs = 8000;

    /// <summary>The target language of a UI language code: "vi-vn" → "vi", "zh-cn" stays "zh-CN".</summary>
    public static string toTarget(string languageCode)
    {
        string code = (languageCode ?? "").Trim();
        if (code.Length == 0)
            return "en";

        string[] parts = code.Split('-', '_');
        string language = parts[0].ToLowerInvariant();
        // * Chinese keeps its script region; other languages translate by language alone.
        return language == "zh" && parts.Length > 1 ? "zh-" + parts[1].ToUpperInvariant() : language;
    }

    public static async Task<string?> translateAsync(string text, string target)
    {
        text = (text ?? "").Trim();
        if (text.Length == 0 || text.Length > MessageService.maxTextLength)
            return null;

        string content = "text=" + CentralRequest.encrypt(text) + "&target=" + CentralRequest.encrypt(target);
        (CentralRequest.Outcome outcome, TranslateResponse? response) =
            await CentralRequest.postAsync<TranslateResponse>("Translate", "/Counter/Translate", content, _requestTimeoutMs);

        if (outcome != CentralRequest.Outcome.Ok || response == null || string.IsNullOrEmpty(response.text))
        {
            if (wCommon.isTimedout("Translate:Failed", 60_000))
                wLogger.log($"[Message] Could not translate a message. (outcome={outcome}, target={target})");
            return null;
        }

        return response.text;
    }

    /// <summary>Whether the translation says nothing new (the message was already in the target language).</summary>
    public static bool isSame(string original, string translated)
    {
        static string fold(string s) => new string((s ?? "").Where(c => !char.IsWhiteSpace(c) && !char.IsPunctuation(c)).ToArray()).ToLowerInvariant();
        return fold(original) == fold(translated);
    }

    private class TranslateResponse
    {
        public string? text { get; set; }
    }
}
