// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
namespace Syncfusion.Blazor.Popups;

/// <summary>Options of a predefined dialog (alert / confirm).</summary>
public class DialogOptions
{
    /// <summary>The primary (OK) button.</summary>
    public DialogButtonOptions PrimaryButtonOptions { get; set; }
    /// <summary>The cancel button (confirm dialogs only).</summary>
    public DialogButtonOptions CancelButtonOptions { get; set; }
}

/// <summary>Options of a predefined dialog's button.</summary>
public class DialogButtonOptions
{
    /// <summary>Button text.</summary>
    public string Content { get; set; }
}

/// <summary>Shows predefined modal dialogs through the <see cref="SfDialogProvider"/> rendered in the layout.
/// Register it scoped (<c>AddSyncfusionBlazor()</c>).</summary>
public class SfDialogService
{
    internal sealed record Request(bool IsConfirm, string Title, string Content, string OkText, string CancelText, TaskCompletionSource<bool?> Result);

    private readonly List<Request> m_pending = new();
    internal IReadOnlyList<Request> Pending { get { lock (m_pending) return m_pending.ToList(); } }
    /// <summary>Raised when a dialog opens or closes; the provider re-renders.</summary>
    internal event Func<Task> Changed;
    internal bool HasProvider => Changed != null;

    /// <summary>Shows an alert with an OK button; completes when it is closed.</summary>
    public Task AlertAsync(string content, string title = null, DialogOptions options = null) => Show(false, content, title, options);

    /// <summary>Shows a confirmation; completes with true (OK), false (Cancel) or null (closed otherwise).</summary>
    public Task<bool?> ConfirmAsync(string content, string title = null, DialogOptions options = null) => Show(true, content, title, options);

    private async Task<bool?> Show(bool confirm, string content, string title, DialogOptions options)
    {
        var handler = Changed ?? throw new InvalidOperationException("SfDialogService needs an <SfDialogProvider /> rendered in the layout.");
        var r = new Request(confirm, title, content, options?.PrimaryButtonOptions?.Content ?? "OK",
            options?.CancelButtonOptions?.Content ?? "Cancel", new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously));
        lock (m_pending) m_pending.Add(r);
        await handler();
        return await r.Result.Task;
    }

    /// <summary>Closes a dialog with its result.</summary>
    internal async Task Close(Request r, bool? result)
    {
        lock (m_pending) m_pending.Remove(r);
        r.Result.TrySetResult(result);
        if (Changed != null) await Changed();
    }

    /// <summary>Closes every open dialog with null (the provider went away).</summary>
    internal void CancelAll()
    {
        List<Request> all;
        lock (m_pending) { all = m_pending.ToList(); m_pending.Clear(); }
        foreach (var r in all) r.Result.TrySetResult(null);
    }
}
