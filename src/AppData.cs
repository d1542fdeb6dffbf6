/*
 * Shared app state: an online flag and the recording status, which starts STOPPED.
 */
namespace MELNOFEN
{
	public class AppData 
	{
		public enum recordingStatusEnum { STOPPED, RECORDING, PAUSED };
		public bool online = false;
		public recordingStatusEnum recordingStatus = recordingStatusEnum.STOPPED;
	}
}
