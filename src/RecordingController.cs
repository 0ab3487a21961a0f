using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace AX;

/// <summary>화면 녹화가 거치는 상태의 한 칸이 바뀌었다 알리는 묶음.</summary>
public sealed record RecordingStateChange(RecordingState From, RecordingState To);

/// <summary>
/// 화면 녹화의 상태 전이를 맡는 장부.
/// 상태 전이 규칙과 재연결 판단을 한곳에 모아, 캡처·인코딩·네이티브 자원을 건드리지 않고
/// 시험할 수 있게 한다.
/// </summary>
public sealed class RecordingController
{
    /// <summary>재연결 실패가 이만큼 이어지면 조용히 끝낸다 · 무한히 다시 붙지 않게 하는 상한</summary>
    public const int MaxReconnectFailures = 10;


    // ─── 상태 전이 ─────────────────────────────────────────────
    /// <summary>현재 녹화 상태 · TryEnter/MoveTo로만 바꾼다.</summary>
    public RecordingState State { get; private set; } = RecordingState.Idle;

    /// <summary>State가 바뀐 직후 알린다(전이가 허용됐을 때만).</summary>
    public event EventHandler<RecordingStateChange>? Changed;

    /// <summary>허용된 칸이면 옮긴다 · 허용되지 않으면 기록 없이 false를 돌려준다.</summary>
    public bool TryEnter(RecordingState to) => Move(to, null);

    /// <summary>허용된 칸이면 옮긴다 · 허용되지 않으면 부른 자리와 함께 기록하고 false를 돌려준다.</summary>
    public bool MoveTo(RecordingState to, [CallerMemberName] string caller = "") => Move(to, caller);

    /// <summary>
    /// Rejected moves never raise Changed; only MoveTo passes a caller, so TryEnter rejections stay
    /// unlogged.
    /// </summary>
    private bool Move(RecordingState to, string? caller)
    {
        var from = State;
        if (!Allows(from, to))
        {
            // A null caller means TryEnter, where a refused move is expected and not worth a
            // diagnostic entry.
            if (caller != null) CrashGuard.Log("recording-state", new InvalidOperationException($"녹화 상태 {from} → {to} 는 허용되지 않아 무시했습니다 · {caller}"));
            return false;
        }


        // State is set before Changed fires, so handlers that read State see the new value.
        State = to;
        Changed?.Invoke(this, new RecordingStateChange(from, to));
        return true;
    }

    /// <summary>녹화가 진행 중인가(대기·시작 중이 아님)</summary>
    public bool IsRecording => IsRecordingState(State);

    /// <summary>멈춰 있거나 캡처를 잃었거나 다시 이어 가는 중인가</summary>
    public bool IsPaused => IsPausedState(State);

    /// <summary>다음 칸으로 옮겨 가는 중인가</summary>
    public bool IsBusy => IsBusyState(State);

    /// <summary>캡처를 잃은 상태인가</summary>
    public bool IsCaptureLost => State == RecordingState.Lost;

    /// <summary>
    /// Everything past Starting counts as recording, including Paused, Lost and Stopping.
    /// </summary>
    public static bool IsRecordingState(RecordingState state)
        => state is not (RecordingState.Idle or RecordingState.Starting);

    public static bool IsPausedState(RecordingState state)
        => state is RecordingState.Paused or RecordingState.Lost or RecordingState.Resuming or RecordingState.Reconnecting;

    public static bool IsBusyState(RecordingState state)
        => state is RecordingState.Starting or RecordingState.Pausing or RecordingState.Resuming or RecordingState.Reconnecting or RecordingState.Stopping;

    /// <summary>표에 적힌 칸인지만 알아본다(상태를 건드리지 않는다).</summary>
    public static bool Allows(RecordingState from, RecordingState to)
        => Moves.TryGetValue(from, out var nexts) && Array.IndexOf(nexts, to) >= 0;

    /// <summary>상태 전이 표 그대로 · 진단 기록에서 같은 표를 보여 준다.</summary>
    public static IReadOnlyDictionary<RecordingState, RecordingState[]> Table => Moves;

    /// <summary>상태마다 허용하는 다음 칸들.</summary>
    private static readonly Dictionary<RecordingState, RecordingState[]> Moves = new()
    {
        [RecordingState.Idle] = [RecordingState.Starting],
        [RecordingState.Starting] = [RecordingState.Recording, RecordingState.Idle],
        [RecordingState.Recording] = [RecordingState.Pausing, RecordingState.Stopping],
        [RecordingState.Pausing] = [RecordingState.Paused, RecordingState.Lost, RecordingState.Idle],
        [RecordingState.Paused] = [RecordingState.Resuming, RecordingState.Stopping],
        [RecordingState.Lost] = [RecordingState.Reconnecting, RecordingState.Resuming, RecordingState.Paused, RecordingState.Stopping],
        [RecordingState.Resuming] = [RecordingState.Recording, RecordingState.Paused, RecordingState.Lost],
        [RecordingState.Reconnecting] = [RecordingState.Recording, RecordingState.Lost],
        [RecordingState.Stopping] = [RecordingState.Idle],
    };


    // ─── 재연결 판단 ─────────────────────────────────────
    /// <summary>캡처를 잃은 뒤 다시 붙기 전에 기다리는 간격과, 실패한 뒤 다시 해 보는 간격.</summary>
    public static readonly TimeSpan ReconnectSettle = TimeSpan.FromSeconds(0.75);
    public static readonly TimeSpan ReconnectRetry = TimeSpan.FromSeconds(1);

    /// <summary>여기까지 버틴 녹화는 안정된 것으로 셈한다 · 실패 횟수를 되돌린다</summary>
    public static readonly TimeSpan StableSegment = TimeSpan.FromSeconds(30);

    /// <summary>사라진 상태가 이만큼 이어지면 너무 길다고 본다</summary>
    public static readonly TimeSpan LostPause = TimeSpan.FromSeconds(5);

    private DateTime _segmentOpenedAt;
    private DateTime _nextReconnect;
    private int _reconnectFailures;
    private DateTime? _lostSince;

    /// <summary>지금까지 이어진 재연결 실패 횟수</summary>
    public int ReconnectFailures => _reconnectFailures;

    /// <summary>구간이 열린 시각을 적는다</summary>
    public void SegmentOpened(DateTime now) => _segmentOpenedAt = now;

    /// <summary>뜻하지 않게 끊긴 것을 센다 · 재연결해도 되는가 돌려준다</summary>
    public bool CountLoss(DateTime now)
    {
        // A segment that ran at least StableSegment resets the streak to zero; a shorter one adds
        // a failure. Example: a loss 10 seconds after opening counts, one after 40 seconds clears
        // the count.
        if (now - _segmentOpenedAt >= StableSegment) _reconnectFailures = 0;
        else _reconnectFailures++;
        // Each loss pushes the next attempt ReconnectSettle (0.75 s) out, so ReconnectDue stays
        // false until then.
        _nextReconnect = now + ReconnectSettle;
        // Nine failures still allow a reconnect; the tenth returns false.
        return _reconnectFailures < MaxReconnectFailures;
    }

    /// <summary>기다린 만큼이 지났으니 지금 다시 붙어도 된다</summary>
    public bool ReconnectDue(DateTime now) => State == RecordingState.Lost && now >= _nextReconnect;

    /// <summary>다음 재연결 시각을 미룬다</summary>
    public void PostponeReconnect(DateTime until) => _nextReconnect = until;

    /// <summary>재연결 실패를 센다 · 횟수가 상한에 모자라는가(멈추지 않는다) 돌려준다.</summary>
    public bool CountReconnectFailure()
    {
        // Unlike CountLoss, this never resets and does not move _nextReconnect; callers use
        // PostponeReconnect for the retry delay.
        _reconnectFailures++;
        return _reconnectFailures < MaxReconnectFailures;
    }

    /// <summary>사라진 상태가 LostPause를 넘었는가(넘었으면 푼다)</summary>
    public bool LostTooLong(bool captureLost, DateTime now)
    {
        // Any tick with the capture present clears the timer, so only an unbroken run of lost
        // ticks reaches LostPause.
        if (!captureLost) { _lostSince = null; return false; }
        var since = _lostSince ??= now;
        if (now - since < LostPause) return false;
        // Clearing the start means the next lost tick starts a fresh 5 second window instead of
        // reporting true on every tick.
        _lostSince = null;  // 막 넘긴 단계에서는 셈을 멈추게 한다
        return true;
    }
}
