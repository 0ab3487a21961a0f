namespace AX;

/// <summary>뜻밖의 오류를 프로그램 로그 파일에 한 줄씩 남긴다.</summary>
public static class CrashGuard
{
    /// <summary>프로그램 로그 파일.</summary>
    public static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AX", "AX.log");

    static readonly object Gate = new();

    /// <summary>시각, 영역, 예외 메시지를 한 줄로 덧붙인다. 기록하지 못해도 부른 쪽을 멈추지 않는다.</summary>
    public static void Log(string area, Exception exception)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{area}] {exception.Message}{Environment.NewLine}";
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, line);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
