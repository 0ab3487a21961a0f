namespace AX;

/// <summary>데스크톱 픽셀 좌표의 녹화 영역.</summary>
public readonly record struct ScreenRegion(int X, int Y, int Width, int Height);
