namespace BelvoVex.Utils;

/// <summary>
/// 언어를 바꾸면 LanguageSwitch 가 다시 그리게 하는 창·패널.
/// </summary>
public interface ILocalizable
{
    /// <summary>현재 언어로 문구를 다시 채운다.</summary>
    void applyLanguage();
}
