namespace AX;

/// <summary>
/// Kinds of failure that a recording can report.
/// </summary>
public enum RecordingFaultKind
{
	Capture=0,
	Disk=1,
	Encoder=2,
}
