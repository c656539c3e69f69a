// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
using Microsoft.AspNetCore.Components;

namespace Syncfusion.Blazor.Calendars;

/// <summary>Arguments of the date picker's Focus event.</summary>
public class FocusEventArgs { }

/// <summary>Arguments of the date picker's ValueChange event.</summary>
public class ChangedEventArgs<TValue>
{
    /// <summary>The new value.</summary>
    public TValue Value { get; set; }
}

/// <summary>What the parent date picker exposes to its non-generic child settings.</summary>
internal interface IDatePickerHost { void SetMaskPlaceholder(string day, string month, string year); }

/// <summary>Event callbacks of the parent <see cref="SfDatePicker{TValue}"/>.</summary>
public class DatePickerEvents<TValue> : ComponentBase
{
    [CascadingParameter] private SfDatePicker<TValue> Parent { get; set; }

    /// <summary>Raised when the input gets the focus.</summary>
    [Parameter] public EventCallback<FocusEventArgs> Focus { get; set; }
    /// <summary>Raised after the value changed through the user or <c>FocusOutAsync</c>.</summary>
    [Parameter] public EventCallback<ChangedEventArgs<TValue>> ValueChange { get; set; }

    /// <inheritdoc/>
    protected override void OnParametersSet() { if (Parent != null) Parent.Events = this; }
}

/// <summary>Texts shown for the day, month and year parts of an empty masked date.</summary>
public class DatePickerMaskPlaceholder : ComponentBase
{
    [CascadingParameter] private IDatePickerHost Parent { get; set; }

    /// <summary>Day placeholder ("day", "jour").</summary>
    [Parameter] public string Day { get; set; }
    /// <summary>Month placeholder.</summary>
    [Parameter] public string Month { get; set; }
    /// <summary>Year placeholder.</summary>
    [Parameter] public string Year { get; set; }

    /// <inheritdoc/>
    protected override void OnParametersSet() => Parent?.SetMaskPlaceholder(Day, Month, Year);
}
