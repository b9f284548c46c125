/*
 * A subtitle cue: text shown between its start and end times.
 */
namespace ScreenSnipNext;

internal sealed record VideoSubtitle(TimeSpan Start, TimeSpan End, string Text);
