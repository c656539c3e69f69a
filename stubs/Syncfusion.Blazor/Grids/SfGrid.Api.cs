// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.Grids.Internal;

namespace Syncfusion.Blazor.Grids;

public partial class SfGrid<TValue>
{
    #region user interaction

    private async Task OnCellClickAsync(int ri, int ci, MouseEventArgs e)
    {
        if ((ri == m_editRow && ci == m_editCol) || ri == m_rowEdit) return;
        if (m_editRow >= 0) await SaveEditAsync();
        m_menuOpen = false;
        if (ri >= m_view.Count) return;
        var row = m_view[ri];
        if (AllowSelection)
        {
            bool ctrl = e.CtrlKey || e.MetaKey;
            // A click always selects both the row and the cell here, whatever the selection mode;
            // in Syncfusion's grid, Row mode selects only rows and Cell mode only cells.
            await SelectRowCoreAsync(ri, ctrl, e.ShiftKey);
            await SelectCellCoreAsync(ri, ci, ctrl);
        }
        if (m_events?.OnRecordClick.HasDelegate == true) await m_events.OnRecordClick.InvokeAsync(new RecordClickEventArgs<TValue> { RowData = row });
    }

    private async Task OnCellDoubleClickAsync(int ri, int ci)
    {
        if ((ri == m_editRow && ci == m_editCol) || ri == m_rowEdit || ri >= m_view.Count) return;
        var row = m_view[ri];
        if (m_events?.OnRecordDoubleClick.HasDelegate == true)
            await m_events.OnRecordDoubleClick.InvokeAsync(new RecordDoubleClickEventArgs<TValue> { RowData = row, RowIndex = ri, RecordClickEventArgs = new() { RowData = row } });
        if (BatchEditing && ci < m_columns.Count && IsCellEditable(m_columns[ci])) await EditCellCoreAsync(ri, ci);
    }

    private async Task OnContentKeyDownAsync(KeyboardEventArgs e, bool templateKeys)
    {
        if (m_editRow >= 0)
        {
            int ri = m_editRow, ci = m_editCol;
            switch (e.Key)
            {
                case "Enter": if (!templateKeys) await SaveEditAsync(); break;
                case "Escape": m_editRow = m_editCol = -1; break;
                case "Tab":
                    await SaveEditAsync();
                    var next = NextEditableCell(ri, ci, e.ShiftKey ? -1 : 1);
                    if (next.HasValue) await EditCellCoreAsync(next.Value.Row, next.Value.Col);
                    break;
            }
            return;
        }
        if (m_rowEdit >= 0)
        {
            if (e.Key == "Enter") await SaveRowEditAsync();
            else if (e.Key == "Escape") m_rowEdit = -1;
            return;
        }
        // Only up and down moves and F2 are handled here; Syncfusion's grid also moves with the
        // left and right arrows, Home, End, the page keys and more.
        if (!AllowKeyboard || m_view.Count == 0) return;
        string down = m_keys?.MoveDownCell ?? "ArrowDown", up = m_keys?.MoveUpCell ?? "ArrowUp";
        if (!string.IsNullOrEmpty(down) && e.Key == down) await MoveSelectionAsync(1);
        else if (!string.IsNullOrEmpty(up) && e.Key == up) await MoveSelectionAsync(-1);
        else if (e.Key == "F2" && BatchEditing && m_selCells.Count > 0) await EditCellCoreAsync(m_selCells[^1].RowIndex, m_selCells[^1].CellIndex);
    }

    /// <summary>Next (or previous) editable visible cell after (ri, ci): along the row, then on the next row when allowed.</summary>
    private (int Row, int Col)? NextEditableCell(int ri, int ci, int step)
    {
        var editable = m_columns.Select((c, i) => (c, i)).Where(x => x.c.Visible && IsCellEditable(x.c)).Select(x => x.i).ToList();
        if (editable.Count == 0) return null;
        var same = step > 0 ? editable.Where(i => i > ci).Cast<int?>().FirstOrDefault() : editable.Where(i => i < ci).Cast<int?>().LastOrDefault();
        if (same.HasValue) return (ri, same.Value);
        int nextRow = ri + step;
        if (m_edit?.AllowNextRowEdit != true || nextRow < 0 || nextRow >= m_view.Count) return null;
        return (nextRow, step > 0 ? editable[0] : editable[^1]);
    }

    private async Task MoveSelectionAsync(int delta)
    {
        int current = SelectedRowIndex >= 0 ? SelectedRowIndex : m_selCells.Count > 0 ? m_selCells[^1].RowIndex : -1;
        int target = current < 0 ? 0 : Math.Clamp(current + delta, 0, m_view.Count - 1);
        if (target == current) return;
        await SelectRowCoreAsync(target, false, false);
        if (SelMode != SelectionMode.Row)
        {
            int ci = m_selCells.Count > 0 ? m_selCells[^1].CellIndex : VisibleColumns.Select(x => x.Index).FirstOrDefault();
            await SelectCellCoreAsync(target, ci, false);
        }
    }

    private void SetEditorText(bool cellEditor, string field, string text)
    {
        if (cellEditor) m_editText = text;
        else m_rowEditValues[field] = text;
    }

    private async Task SaveOnBlurAsync(int token)
    {
        if (token == m_editToken && m_editRow >= 0) await SaveEditAsync();
    }

    private void ToggleDetail(int i)
    {
        if (!m_expanded.Remove(i)) m_expanded.Add(i);
    }

    private void OpenContextMenu(int i, MouseEventArgs e)
    {
        m_menuRow = i;
        m_menuX = e.ClientX;
        m_menuY = e.ClientY;
        m_menuOpen = true;
    }

    private async Task OnContextMenuItemAsync(ContextMenuItemModel item)
    {
        m_menuOpen = false;
        if (m_menuRow >= m_view.Count || m_events?.ContextMenuItemClicked.HasDelegate != true) return;
        await m_events.ContextMenuItemClicked.InvokeAsync(new ContextMenuClickEventArgs<TValue> { Item = item, RowInfo = new ContextMenuRowInfo<TValue> { RowData = m_menuRow < 0 ? default : m_view[m_menuRow] } });
    }

    private async Task OnCommandAsync(int ri, GridCommandColumn cmd)
    {
        if (ri >= m_view.Count) return;
        var row = m_view[ri];
        var args = new CommandClickEventArgs<TValue> { CommandColumn = cmd, RowData = row };
        if (m_events?.CommandClicked.HasDelegate == true) await m_events.CommandClicked.InvokeAsync(args);
        if (args.Cancel) return;
        switch (cmd.Type)
        {
            case CommandButtonType.Edit when m_edit?.AllowEditing == true:
                if (m_editRow >= 0) await SaveEditAsync();
                // The begin-edit event gets empty args here; in Syncfusion's grid its args carry
                // the row being edited.
                if (m_events?.OnBeginEdit.HasDelegate == true) await m_events.OnBeginEdit.InvokeAsync(new BeginEditArgs<TValue>());
                m_rowEdit = ri;
                m_rowEditValues = m_columns.Where(c => IsCellEditable(c) && !c.IsPrimaryKey).ToDictionary(c => c.Field, c => EditText(c, ValueAccessor.Get(row, c.Field)));
                break;
            case CommandButtonType.Delete when m_edit?.AllowDeleting == true: RemoveRow(row); break;
            case CommandButtonType.Save: await SaveRowEditAsync(); break;
            case CommandButtonType.Cancel: m_rowEdit = -1; break;
        }
    }

    private async Task SaveRowEditAsync()
    {
        if (m_rowEdit < 0 || m_rowEdit >= m_view.Count) { m_rowEdit = -1; return; }
        int ri = m_rowEdit;
        var row = m_view[ri];
        foreach (var (field, text) in m_rowEditValues)
        {
            // Text that does not convert leaves the old value here without any message;
            // Syncfusion's grid checks the column validation rules and keeps the editor open with
            // an error.
            try { ValueAccessor.Set(row, field, ValueAccessor.ConvertTo(text, ValueAccessor.GetMemberType(row, field))); }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException or ArgumentException) { /* invalid text: the old value stays */ }
        }
        m_rowEdit = -1;
        await RaiseRowEventsForAsync(ri);
        Render();
    }

    private async Task SortByAsync(string field)
    {
        // Only one field is sorted at a time here, cycling ascending, descending, then none;
        // Syncfusion's grid can also sort on several columns when Ctrl is held with multi-sorting
        // on.
        if (m_sortField != field) { m_sortField = field; m_sortDesc = false; }
        else if (!m_sortDesc) m_sortDesc = true;
        else m_sortField = null;
        await RaiseActionBeginAsync();
        m_pageIndex = 1;
        await RebindAsync();
    }

    private async Task GoToPageAsync(int page)
    {
        if (m_editRow >= 0) await SaveEditAsync();
        await RaiseActionBeginAsync();
        m_pageIndex = page;
        m_selRows.Clear();
        m_selCells.Clear();
        m_expanded.Clear();
        await RebindAsync();
    }

    #endregion

    #region selection and editing core

    private async Task<bool> SelectRowCoreAsync(int index, bool ctrl, bool shift)
    {
        if (index < 0 || index >= m_view.Count) return false;
        if (m_events?.RowSelecting.HasDelegate == true)
        {
            var args = new RowSelectingEventArgs<TValue> { Data = m_view[index] };
            await m_events.RowSelecting.InvokeAsync(args);
            // Only RowSelecting is raised here; Syncfusion's grid also raises RowSelected after
            // the selection changes, and RowDeselecting and RowDeselected when rows are
            // unselected.
            if (args.Cancel) return false;
        }
        if (MultiSelect && shift && m_selRows.Count > 0)
        {
            int anchor = m_selRows[0];
            m_selRows.Clear();
            for (int i = Math.Min(anchor, index); i <= Math.Max(anchor, index); i++) m_selRows.Add(i);
            if (anchor > index) { m_selRows.Remove(anchor); m_selRows.Insert(0, anchor); }
        }
        else if (MultiSelect && (ctrl || m_sel?.EnableSimpleMultiRowSelection == true))
        {
            if (!m_selRows.Remove(index)) m_selRows.Add(index);
        }
        else
        {
            m_selRows.Clear();
            m_selRows.Add(index);
        }
        m_scrollToSelection = true;
        Render();
        return true;
    }

    private async Task SelectCellCoreAsync(int ri, int ci, bool ctrl)
    {
        var previous = m_selCells.Count > 0 ? m_selCells[^1] : (RowIndex: -1, CellIndex: -1);
        bool cellEvents = SelMode != SelectionMode.Row;
        if (previous != (ri, ci) && previous.RowIndex >= 0 && previous.RowIndex < m_view.Count && cellEvents && m_events?.CellDeselecting.HasDelegate == true)
            await m_events.CellDeselecting.InvokeAsync(new CellDeselectEventArgs<TValue> { CellIndex = previous.CellIndex, Data = m_view[previous.RowIndex] });
        if (MultiSelect && ctrl) { if (!m_selCells.Remove((ri, ci))) m_selCells.Add((ri, ci)); }
        else { m_selCells.Clear(); m_selCells.Add((ri, ci)); }
        if (cellEvents && m_events?.CellSelected.HasDelegate == true)
            await m_events.CellSelected.InvokeAsync(new CellSelectEventArgs<TValue> { Data = m_view[ri] });
        Render();
    }

    private async Task EditCellCoreAsync(int ri, int ci)
    {
        if (ri < 0 || ri >= m_view.Count || ci < 0 || ci >= m_columns.Count || (ri == m_editRow && ci == m_editCol)) return;
        if (m_editRow >= 0) await SaveEditAsync();
        var col = m_columns[ci];
        if (m_edit?.AllowEditing != true || !IsCellEditable(col) || ri >= m_view.Count) return;
        var row = m_view[ri];
        var value = ValueAccessor.Get(row, col.Field);
        var args = new CellEditArgs<TValue> { ColumnName = col.Field, Data = row, RowData = row, Value = value, CellValue = value, Column = col };
        if (m_events?.OnCellEdit.HasDelegate == true) await m_events.OnCellEdit.InvokeAsync(args);
        if (args.Cancel || ri >= m_view.Count) return;
        m_editRow = ri;
        m_editCol = ci;
        m_editText = EditText(col, value);
        m_editToken++;
        m_focusEditor = true;
        if (!m_selRows.Contains(ri)) { m_selRows.Clear(); m_selRows.Add(ri); }
        m_selCells.Clear();
        m_selCells.Add((ri, ci));
        Render();
    }

    /// <summary>Writes the open cell editor's value through OnCellSave / CellSaved and closes the editor.</summary>
    private async Task SaveEditAsync()
    {
        if (m_editRow < 0) return;
        int ri = m_editRow;
        var col = m_columns[m_editCol];
        var row = m_view[ri];
        m_editRow = m_editCol = -1;
        object old = ValueAccessor.Get(row, col.Field), value = old;
        if (col.EditTemplate == null)
        {
            try { value = ValueAccessor.ConvertTo(m_editText, ValueAccessor.GetMemberType(row, col.Field)); }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException or ArgumentException) { value = old; }
        }
        var save = new CellSaveArgs<TValue> { ColumnName = col.Field, RowData = row, Value = value };
        if (m_events?.OnCellSave.HasDelegate == true) await m_events.OnCellSave.InvokeAsync(save);
        if (!save.Cancel)
        {
            if (col.EditTemplate == null)
            {
                // Each saved cell is written into the row at once here, even in batch mode;
                // Syncfusion's batch editing keeps the changes pending until the batch is saved,
                // then raises OnBatchSave.
                try { ValueAccessor.Set(row, col.Field, save.Value); }
                catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException or ArgumentException) { /* the old value stays */ }
            }
            if (m_events?.CellSaved.HasDelegate == true)
                await m_events.CellSaved.InvokeAsync(new CellSavedArgs<TValue> { ColumnName = col.Field, Data = row, RowData = row, Value = ValueAccessor.Get(row, col.Field) });
            await RaiseRowEventsForAsync(ri);
        }
        Render();
    }

    /// <summary>Raises RowDataBound / QueryCellInfo again for one row (after its values changed).</summary>
    private async Task RaiseRowEventsForAsync(int i)
    {
        if (m_events == null || i < 0 || i >= m_view.Count || i >= m_rowClasses.Count) return;
        var row = m_view[i];
        if (m_events.RowDataBound.HasDelegate)
        {
            var classes = new GridElementClasses();
            await m_events.RowDataBound.InvokeAsync(new RowDataBoundEventArgs<TValue> { Data = row, Row = classes });
            if (i < m_rowClasses.Count) m_rowClasses[i] = classes;
        }
        if (!m_events.QueryCellInfo.HasDelegate) return;
        foreach (var (col, ci) in VisibleColumns)
        {
            var cell = new GridElementClasses();
            await m_events.QueryCellInfo.InvokeAsync(new QueryCellInfoEventArgs<TValue> { Data = row, Column = col, Cell = cell });
            if (cell.Classes.Count > 0) m_cellClasses[(i, ci)] = cell; else m_cellClasses.Remove((i, ci));
        }
    }

    private void RemoveRow(TValue row)
    {
        if (DataSource is IList<TValue> list && !list.IsReadOnly) list.Remove(row);
        m_all.Remove(row);
        if (!ReferenceEquals(m_view, m_all)) m_view.Remove(row);
        if (DataSource is IList<TValue> || m_adaptor != null) ComputeView();
        else { m_rowClasses = m_view.Select(_ => new GridElementClasses()).ToList(); m_cellClasses = new(); m_needEvents = true; }
        m_selRows.Clear();
        m_selCells.Clear();
        Render();
    }

    private int IndexByKey(object key)
    {
        var pk = PrimaryKey;
        for (int i = 0; i < m_view.Count; i++)
        {
            if (pk != null ? WhereFilter.CompareValues(ValueAccessor.Get(m_view[i], pk.Field), key) == 0 : Equals(m_view[i], key)) return i;
        }
        if (pk != null && key is TValue) return m_view.FindIndex(r => Equals(r, key));
        return -1;
    }

    #endregion

    #region public methods

    /// <summary>Reads the rows again (DataSource/Query or adaptor) and renders them.</summary>
    public Task Refresh() => Run(async () =>
    {
        await Task.Yield();
        await RaiseActionBeginAsync();
        await RebindAsync();
    });

    /// <summary>The rows currently shown (current page).</summary>
    public Task<List<TValue>> GetCurrentViewRecordsAsync() => Task.FromResult(m_view.ToList());

    /// <summary>Selects the row at <paramref name="index"/> (in the current view); with <paramref name="isToggle"/>, a selected row is deselected.</summary>
    public Task SelectRowAsync(int index, bool isToggle = false) => Run(async () =>
    {
        await Task.Yield();
        if (isToggle && m_selRows.Contains(index)) { m_selRows.Remove(index); Render(); return; }
        await SelectRowCoreAsync(index, false, false);
    });

    /// <summary>Selects the rows from <paramref name="startIndex"/> to <paramref name="endIndex"/>.</summary>
    public Task SelectRowsByRangeAsync(int startIndex, int endIndex) => Run(async () =>
    {
        m_selRows.Clear();
        for (int i = Math.Max(0, startIndex); i <= Math.Min(endIndex, m_view.Count - 1); i++) m_selRows.Add(i);
        Render();
        await Task.CompletedTask;
    });

    /// <summary>Clears the row and cell selection.</summary>
    public Task ClearSelectionAsync() => Run(() =>
    {
        m_selRows.Clear();
        m_selCells.Clear();
        Render();
        return Task.CompletedTask;
    });

    /// <summary>The selected rows.</summary>
    public Task<List<TValue>> GetSelectedRecordsAsync() => Task.FromResult(SelectedRecords);

    /// <summary>The selected cells as (row index, column index in the full column list).</summary>
    public Task<List<(int RowIndex, int CellIndex)>> GetSelectedRowCellIndexes() => Task.FromResult(m_selCells.ToList());

    /// <summary>The selected cells as (row index, column index in the full column list).</summary>
    public Task<List<(int RowIndex, int CellIndex)>> GetSelectedRowCellIndexesAsync() => GetSelectedRowCellIndexes();

    /// <summary>Field names of all columns (hidden ones included), in column order.</summary>
    public Task<List<string>> GetColumnFieldNames() => Task.FromResult(m_columns.Select(c => c.Field ?? "").ToList());

    /// <summary>Field names of all columns (hidden ones included), in column order.</summary>
    public Task<List<string>> GetColumnFieldNamesAsync() => GetColumnFieldNames();

    /// <summary>All columns, in order.</summary>
    public Task<List<GridColumn>> GetColumnsAsync() => Task.FromResult(m_columns.ToList());

    /// <summary>Index in the current view of the row whose primary-key column equals <paramref name="key"/> (-1 if none).</summary>
    public Task<int> GetRowIndexByPrimaryKeyAsync(object key) => Task.FromResult(IndexByKey(key));

    /// <summary>Index in the current view of the row whose primary-key column equals <paramref name="key"/> (-1 if none).</summary>
    public Task<int> GetRowIndexByPrimaryKey(object key) => GetRowIndexByPrimaryKeyAsync(key);

    /// <summary>Opens the editor of the cell (<paramref name="rowIndex"/>, <paramref name="field"/>); an empty field edits the first editable column.</summary>
    public Task EditCellAsync(int rowIndex, string field) => Run(async () =>
    {
        await Task.Yield();
        int ci = string.IsNullOrEmpty(field)
            ? m_columns.FindIndex(c => c.Visible && IsCellEditable(c))
            : m_columns.FindIndex(c => c.Field == field);
        // The open cell asked again is opened anew, so that its editor takes the focus back.
        if (rowIndex == m_editRow && ci == m_editCol) await SaveEditAsync();
        await EditCellCoreAsync(rowIndex, ci);
    });

    /// <summary>Same as <see cref="EditCellAsync"/>.</summary>
    public Task EditCell(int rowIndex, string field) => EditCellAsync(rowIndex, field);

    /// <summary>Writes <paramref name="value"/> into the cell (<paramref name="rowIndex"/>, <paramref name="field"/>) of the current view.</summary>
    public Task UpdateCellAsync(int rowIndex, string field, object value) => Run(async () =>
    {
        if (rowIndex < 0 || rowIndex >= m_view.Count) return;
        var row = m_view[rowIndex];
        ValueAccessor.Set(row, field, value is string s ? ValueAccessor.ConvertTo(s, ValueAccessor.GetMemberType(row, field)) : value);
        if (m_editRow == rowIndex && m_editCol >= 0 && m_columns[m_editCol].Field == field) m_editText = EditText(m_columns[m_editCol], ValueAccessor.Get(row, field));
        await RaiseRowEventsForAsync(rowIndex);
        Render();
    });

    /// <summary>Saves the open cell editor (OnCellSave, CellSaved) and closes it.</summary>
    public Task SaveCellAsync() => Run(SaveEditAsync);

    /// <summary>Saves the open cell editor or edited row and leaves edit mode.</summary>
    public Task EndEditAsync() => Run(async () =>
    {
        await SaveEditAsync();
        await SaveRowEditAsync();
    });

    /// <summary>Shows only the rows where a column's value (raw or formatted) contains <paramref name="searchString"/>; "" shows all.</summary>
    public Task SearchAsync(string searchString) => Run(async () =>
    {
        await Task.Yield();
        if ((m_search ?? "") == (searchString ?? "")) return;
        await RaiseActionBeginAsync();
        m_search = searchString;
        m_pageIndex = 1;
        await RebindAsync();
    });

    /// <summary>Expands the detail rows of every row in the view.</summary>
    public Task ExpandAllDetailRowAsync() => Run(() =>
    {
        for (int i = 0; i < m_view.Count; i++) m_expanded.Add(i);
        Render();
        return Task.CompletedTask;
    });

    /// <summary>Collapses every detail row.</summary>
    public Task CollapseAllDetailRowAsync() => Run(() =>
    {
        m_expanded.Clear();
        Render();
        return Task.CompletedTask;
    });

    /// <summary>Replaces the row identified by <paramref name="key"/> (primary-key value or the row itself) with
    /// <paramref name="data"/> (null: keeps the row) and renders it again.</summary>
    public Task SetRowDataAsync(object key, TValue data) => Run(async () =>
    {
        int i = IndexByKey(key);
        if (i < 0 && key is TValue k) i = m_view.FindIndex(r => Equals(r, k));
        if (i < 0) return;
        if (data != null && !Equals(data, m_view[i]))
        {
            var old = m_view[i];
            if (DataSource is IList<TValue> list && !list.IsReadOnly && list.IndexOf(old) is int li && li >= 0) list[li] = data;
            int ai = m_all.IndexOf(old);
            if (ai >= 0) m_all[ai] = data;
            if (!ReferenceEquals(m_view, m_all)) m_view[i] = data;
        }
        await RaiseRowEventsForAsync(i);
        Render();
    });

    /// <summary>Renders the columns again (after columns were changed from code).</summary>
    public Task RefreshColumnsAsync() => Run(async () =>
    {
        await RaiseRowEventsAsync();
        Render();
    });

    /// <summary>Renders the columns again (after columns were changed from code).</summary>
    public void RefreshColumns()
    {
        m_needEvents = true;
        if (m_attached) _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>Removes <paramref name="record"/> from the grid and from a list data source.</summary>
    public void DeleteRecord(TValue record)
    {
        if (m_attached) _ = InvokeAsync(() => RemoveRow(record));
        else RemoveRow(record);
    }

    /// <summary>Removes the row whose <paramref name="fieldName"/> equals that of <paramref name="data"/>.</summary>
    public Task DeleteRecordAsync(string fieldName, TValue data) => Run(() =>
    {
        object key = ValueAccessor.Get(data, fieldName);
        var row = m_all.FirstOrDefault(r => WhereFilter.CompareValues(ValueAccessor.Get(r, fieldName), key) == 0);
        RemoveRow(row != null ? row : data);
        return Task.CompletedTask;
    });

    /// <summary>Adds a new row (column default values) at the top or bottom of a list data source and opens it for editing.</summary>
    public Task AddRecordAsync() => Run(async () =>
    {
        if (m_editRow >= 0) await SaveEditAsync();
        if (Activator.CreateInstance(typeof(TValue)) is not TValue row) return;
        foreach (var c in m_columns.Where(c => c.DefaultValue != null && !string.IsNullOrEmpty(c.Field))) ValueAccessor.Set(row, c.Field, c.DefaultValue);
        bool bottom = m_edit?.NewRowPosition == NewRowPosition.Bottom;
        // The new row goes into the data source at once here and stays there if the edit is
        // cancelled; Syncfusion's grid adds it to the data only when the add is saved.
        if (DataSource is IList<TValue> list && !list.IsReadOnly) { if (bottom) list.Add(row); else list.Insert(0, row); }
        else DataSource = bottom ? (DataSource ?? Enumerable.Empty<TValue>()).Append(row).ToList() : (DataSource ?? Enumerable.Empty<TValue>()).Prepend(row).ToList();
        m_lastSource = DataSource;
        if (bottom && AllowPaging) m_pageIndex = int.MaxValue;
        await RebindAsync();
        int ri = m_view.IndexOf(row);
        if (ri < 0) return;
        await SelectRowCoreAsync(ri, false, false);
        if (m_edit?.Mode == EditMode.Batch || m_edit == null)
        {
            int ci = m_columns.FindIndex(c => c.Visible && IsCellEditable(c));
            if (ci >= 0) await EditCellCoreAsync(ri, ci);
        }
        else if (m_edit.AllowEditing)
        {
            m_rowEdit = ri;
            m_rowEditValues = m_columns.Where(c => IsCellEditable(c)).ToDictionary(c => c.Field, c => EditText(c, ValueAccessor.Get(row, c.Field)));
            Render();
        }
    });

    /// <summary>Moves the column of <paramref name="fieldName"/> to position <paramref name="toIndex"/>.</summary>
    public Task ReorderColumnByTargetIndexAsync(string fieldName, int toIndex) => Run(() =>
    {
        var col = m_columns.FirstOrDefault(c => c.Field == fieldName);
        if (col != null)
        {
            m_columns.Remove(col);
            m_columns.Insert(Math.Clamp(toIndex, 0, m_columns.Count), col);
            m_needEvents = true;
            Render();
        }
        return Task.CompletedTask;
    });

    #endregion
}
