/*
 * Maps each WallpaperFit value to a display label from Localize.t with a key and Korean default.
 * Any other value gets an empty string.
 */
namespace Lanrenor
{
    public static class WallpaperFits
    {
        public static string getName(WallpaperFit fit)
        {
            switch (fit)
            {
                case WallpaperFit.Uniform: return Localize.t("ClientScreen_FitUniform", "원본 비율 유지");
                case WallpaperFit.UniformToFill: return Localize.t("ClientScreen_FitUniformToFill", "원본 비율 유지하면서 채우기 (넘치는 쪽 잘림)");
                case WallpaperFit.Fill: return Localize.t("ClientScreen_FitFill", "무조건 채우기 (비율 변경될수 있음)");
            }
            return "";
        }
    }
}
