namespace Lanrenor
{
    // 카운터가 좌석 PC에 보내는 응답 - 보내는 쪽 이름
    public enum ServerSender : byte
    {
        onClientWallpaper = BelvoVex.PrirafenPacketId.ClientWallpaperResponse,
    }
}
