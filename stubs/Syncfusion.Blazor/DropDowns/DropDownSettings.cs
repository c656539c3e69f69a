// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
using Microsoft.AspNetCore.Components;
using Syncfusion.Blazor.Internal;

namespace Syncfusion.Blazor.DropDowns;

/// <summary>Arguments of <see cref="ComboBoxEvents{TValue,TItem}.OnValueSelect"/>.</summary>
public class SelectEventArgs<TItem>
{
    /// <summary>The item the user picked.</summary>
    public TItem ItemData { get; set; }
}

/// <summary>Names of the item properties shown (<see cref="Text"/>) and bound (<see cref="Value"/>) by an <see cref="SfComboBox{TValue,TItem}"/>.</summary>
public class ComboBoxFieldSettings : ComponentBase
{
    [CascadingParameter] private IDropDownHost Parent { get; set; }
    /// <summary>Property shown in the list and the input.</summary>
    [Parameter] public string Text { get; set; }
    /// <summary>Property used as the value.</summary>
    [Parameter] public string Value { get; set; }
    /// <inheritdoc/>
    protected override void OnParametersSet() => Parent?.SetFields(Text, Value);
}

/// <summary>Names of the item properties shown (<see cref="Text"/>) and bound (<see cref="Value"/>) by an <see cref="SfDropDownList{TValue,TItem}"/>.</summary>
public class DropDownListFieldSettings : ComponentBase
{
    [CascadingParameter] private IDropDownHost Parent { get; set; }
    /// <summary>Property shown in the list and the input.</summary>
    [Parameter] public string Text { get; set; }
    /// <summary>Property used as the value.</summary>
    [Parameter] public string Value { get; set; }
    /// <inheritdoc/>
    protected override void OnParametersSet() => Parent?.SetFields(Text, Value);
}

/// <summary>Event callbacks of the parent <see cref="SfComboBox{TValue,TItem}"/>.</summary>
public class ComboBoxEvents<TValue, TItem> : ComponentBase
{
    [CascadingParameter] private DropDownBase<TValue, TItem> Parent { get; set; }
    /// <summary>Raised when the user picks an item, before the value changes.</summary>
    [Parameter] public EventCallback<SelectEventArgs<TItem>> OnValueSelect { get; set; }
    /// <inheritdoc/>
    protected override void OnParametersSet() { if (Parent != null) Parent.OnValueSelect = OnValueSelect; }
}

/// <summary>A combo box: an input that filters a popup list of <see cref="DropDownBase{TValue,TItem}.DataSource"/> items;
/// Up/Down/Enter/Escape drive the list. When TItem converts to TValue the value is the item itself,
/// otherwise the item's <see cref="ComboBoxFieldSettings.Value"/> property.</summary>
public class SfComboBox<TValue, TItem> : DropDownBase<TValue, TItem>
{
    /// <summary>Filters the list with "contains" instead of "starts with".</summary>
    [Parameter] public bool AllowFiltering { get; set; }
    /// <inheritdoc/>
    protected override bool Editable => true;
    /// <inheritdoc/>
    protected override bool FilterContains => AllowFiltering;
}

/// <summary>A drop-down list: a read-only input with a popup list; typing a letter jumps to the next matching item.</summary>
public class SfDropDownList<TValue, TItem> : DropDownBase<TValue, TItem>
{
    /// <inheritdoc/>
    protected override bool Editable => false;
    /// <inheritdoc/>
    protected override bool FilterContains => false;
}
