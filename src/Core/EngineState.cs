namespace Dormetra.Core;

/// <summary>
/// Where the engine is in a push-to-talk session. Error is passed through briefly on a failure
/// before the engine returns to Idle.
/// </summary>
public enum EngineState
{
    Idle,
    Recording,
    Transcribing,
    Error
}
