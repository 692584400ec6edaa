/// <summary>
/// Immutable records carrying knob, frequency-in-hertz, mode and panel-action request values.
/// </summary>
public sealed record MainKnobRequest(int Function, int Value);
public sealed record FrequencySetRequest(long FrequencyHz);
internal record ModeSelection(string Mode);
public sealed record PanelActionRequest(long Value);
