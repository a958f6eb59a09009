namespace BelvoVex;

// Packet ids of the seat-PC protocol (the third byte of wPacket2). A request is even, its answer the next odd id.
public enum PrirafenPacketId : byte
{
    StatusRequest = 0,
    StatusResponse = 1,
    StoreIsChanged = 2,
    ClientLiveRequest = 4,
    ClientLiveResponse = 5,
    ClientCheckIdRequest = 6,
    ClientSignupRequest = 8,
    ClientLoginRequest = 10,
    ClientLoginResponse = 11,
    ClientUnifiedAccountCheckIdRequest = 12,
    ClientUnifiedAccountLinkRequest = 14,
    ClientSessionEndRequest = 16,
    ClientChargeRequest = 18,
    ClientComboListRequest = 20,
    ClientWallpaperRequest = 22,
    ClientWallpaperResponse = 23,
    ClientSeatMoveRequest = 24,
    ClientSeatMoveResponse = 25,
    ClientProductListRequest = 26,
    ClientProductImageRequest = 28,
    ClientProductImageResponse = 29,
    ClientProductOrderRequest = 30,
    ClientMessageRequest = 32,
    ClientMessageResponse = 33,
    ClientProfileRequest = 34,
    ClientPasswordSetRequest = 36,
    ClientPasswordSetResponse = 37,
    ClientUnlockOpenRequest = 38,
    ClientPauseRequest = 40,
    ClientPauseResponse = 41,
    RemoteSupportRequest = 42,
    RemoteSupportResponse = 43,
    SalesRequest = 44,
    SalesResponse = 45,
    CounterUpdateRequest = 46,
    ClientHardwareRequest = 48,
    ClientTeamCancelRequest = 50,
    ClientScreenLockRequest = 52,
    CounterLogRequest = 54,
}

// The answers under the seat PC's own names.
public enum ClientCommand : byte
{
    RES__UPDATE_THIS = PrirafenPacketId.ClientLiveResponse,
    RES__LOGIN = PrirafenPacketId.ClientLoginResponse,
    RES__PRODUCT_IMAGE = PrirafenPacketId.ClientProductImageResponse,
    RES__MESSAGE = PrirafenPacketId.ClientMessageResponse,
    RES__PASSWORD_SET = PrirafenPacketId.ClientPasswordSetResponse,
    RES__PAUSE = PrirafenPacketId.ClientPauseResponse,
}
