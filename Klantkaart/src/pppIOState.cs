namespace Klantkaart
{
	/// <summary>
	/// State of the terminal's link; the order counts, ShowConnectedBalloon compares against DISCONNECTED.
	/// </summary>
	public enum pppIOState
	{
		PPP_IO_STATE_NO_PORT,
		PPP_IO_STATE_SEARCHING,
		PPP_IO_STATE_DELAY_PORT,
		PPP_IO_STATE_DISCONNECTED,
		PPP_IO_STATE_IDLE,
		PPP_IO_STATE_READING,
		PPP_IO_STATE_SENDING,
		PPP_IO_STATE_WRITING_NOTIFY,
		PPP_IO_STATE_READING_NOTIFY,
		PPP_IO_STATE_WRITING_REPRINT_NOTIFY
	}
}
