namespace BelvoVex.Windows
{
	/// <summary>
	/// 알림 창의 탭.
	/// </summary>
	public enum NotificationTab
	{
		ChargeRequest,
		ProductOrder,
		LowBalance,
		HardwareChange,
	}
}
