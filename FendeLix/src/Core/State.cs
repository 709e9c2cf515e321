namespace FendeLix.Core;

/// <summary>
/// Where a dictation stands. Off: no engine can run; Disabled: turned off by the user.
/// </summary>
public enum State { Off, Disabled, Ready, Listening, Finalizing, Pasting, Error }
