/*
 * Defines a current-versus-recommended OBS setting comparison, and event args that report whether
 * broadcast preparation succeeded.
 */
using System;

namespace StreamBoost;

public sealed record ObsSettingComparison(string Label, string Current, string Recommended);

public sealed class BroadcastPreparationFinishedEventArgs : EventArgs {
    public BroadcastPreparationFinishedEventArgs(bool succeeded) => Succeeded = succeeded;
    public bool Succeeded { get; }
}
