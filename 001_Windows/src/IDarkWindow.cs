namespace BelvoVex;

/// <summary>
/// 어두운 바탕의 창. Alert 가 이 창을 소유자로 뜨면 어두운 색(DarkPalette)을 쓴다.
/// </summary>
public interface IDarkWindow
{
}
