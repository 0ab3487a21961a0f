namespace AX;

/// <summary>
/// 녹화가 무슨 이유로 끝났는지. Fatal 인 실패는 녹화를 더 이어갈 수 없다.
/// </summary>
public enum RecordingFaultKind
{
    /// <summary>원인을 가려내지 못함.</summary>
    Unknown,
    /// <summary>디스크 공간이 부족하다.</summary>
    Disk,
    /// <summary>인코더 오류.</summary>
    Encoder,
    /// <summary>화면 복제 경로의 오류.</summary>
    Capture,
}

/// <summary>녹화가 끝난 원인과 그 설명.</summary>
public readonly record struct RecordingFault(RecordingFaultKind Kind, string Message)
{
    /// <summary>녹화를 더 이어갈 수 없는 실패인가.</summary>
    public bool Fatal => Kind is RecordingFaultKind.Disk or RecordingFaultKind.Encoder;
}
