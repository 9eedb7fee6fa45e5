#nullable enable

using System;
using System.Collections.Generic;

namespace AlteTor.Localization;

/// <summary>The date and time words a language spells out: month names, the day periods, how the clock counts the hours, and a format per style.</summary>
internal sealed record DateSymbols(
    HourCycle HourCycle,
    IReadOnlyList<string> AbbreviatedMonths,
    IReadOnlyList<string> WideMonths,
    string Am,
    string Pm,
    IReadOnlyDictionary<DateStyle, string> Date,
    IReadOnlyDictionary<TimeStyle, string> TimeH12,
    IReadOnlyDictionary<TimeStyle, string> TimeH23,
    IReadOnlyDictionary<DateStyle, string> DateTime);
