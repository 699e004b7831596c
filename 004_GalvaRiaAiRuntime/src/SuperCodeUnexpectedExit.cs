namespace GalvaRia.Ai.Runtime;

/// <summary>
/// 예기치 않은 process 종료 정보.
/// </summary>
/// <param name="ExitCode">exitCode (확인 불가 시 null).</param>
/// <param name="WasReady">wasReady (종료 이전에 ready 상태였는지 여부).</param>
public readonly record struct SuperCodeUnexpectedExit(
    int? ExitCode,
    bool WasReady);
