/*
 * Immutable value bundling a state, text, engine, listening-since value and error.
 */
namespace FendeLix.Core;

/// <summary>
/// Cloud and Mode are optional; record equality compares every positional field.
/// </summary>
public sealed record Snapshot(State State, string Text, string Engine, long ListeningSince, string Error, bool Cloud = false, string Mode = "");
