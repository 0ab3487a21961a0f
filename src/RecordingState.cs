/*
 * Lists nine recording states, each pinned to an integer from 0 to 8.
 */
namespace AX;

public enum RecordingState
{
	Idle=0,
	Starting=1,
	Recording=2,
	Pausing=3,
	Paused=4,
	Lost=5,
	Resuming=6,
	Reconnecting=7,
	Stopping=8,
}
