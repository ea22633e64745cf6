/*
 * Hosts the group and macro tabs and routes buttons, Edit menu items and step-list shortcuts
 * through one string-tagged dispatcher, Act, which calls into the shared view model or the owning
 * window. Pending text edits are committed when a text box loses focus, the tab changes or the
 * view unloads, so commands read current values. Playback tags run in any state, while every other
 * tag is ignored unless the view model allows editing. In the step list, a mouse press records a
 * source step, a move past the system drag threshold starts a move drag, and a drop hands the
 * dragged steps and an insertion index to the view model.
 */
namespace Pulse.App;

using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Pulse.Core;

/// <summary>
/// Implements the two task tabs and their shared command handlers.
/// </summary>
public partial class WorkbenchView : UserControl
{
    /// <summary>
    /// Owning window; supplies the view model and the window-level actions such as floating mode,
    /// tray hiding, point markers and field validation.
    /// </summary>
    readonly MainWindow main;
    /// <summary>
    /// Press position relative to EditorSteps, used to measure how far the pointer has moved before
    /// a drag starts.
    /// </summary>
    Point dragStart;
    /// <summary>
    /// Step under the last press; null when the press was not on a draggable row, and cleared once
    /// a drag begins.
    /// </summary>
    MacroStep? dragSource;

    public MainViewModel ViewModel => main.ViewModel;

    /// <summary>Creates the view and selects either the group or the macro tab.</summary>
    public WorkbenchView(MainWindow main, int tab = 0)
    {
        this.main = main;
        InitializeComponent();
        DataContext = ViewModel;
        Tabs.SelectedIndex = tab;
        // Flushes any in-progress edit when the view leaves the visual tree.
        Unloaded += (_, _) => ViewModel.CommitEdit();
        PreviewLostKeyboardFocus += (_, e) =>
        {
            // Only focus leaving a text box triggers a commit; other controls have no pending
            // text.
            if (e.OldFocus is TextBox) ViewModel.CommitEdit();
        };
    }

    /// <summary>Selects the group or macro workbench tab.</summary>
    public void SelectTab(int tab) => Tabs.SelectedIndex = tab;

    /// <summary>Gets the selected workbench tab index.</summary>
    public int SelectedTab => Tabs.SelectedIndex;

    /// <summary>Refreshes target choices when the selected task tab is shown.</summary>
    public void OnNavigatedTo()
    {
        // Only the group tab (index 0) depends on the list of targets.
        if (Tabs.SelectedIndex == 0)
            ViewModel.RefreshTargets();
    }

    void TabChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors nested inside the tabs, so only events raised
        // by Tabs itself count; the IsLoaded check skips the selection set in the constructor.
        if (!ReferenceEquals(e.Source, Tabs) || !IsLoaded) return;
        ViewModel.CommitEdit();
        OnNavigatedTo();
    }

    /// <summary>Opens the shared Edit toolbar menu.</summary>
    void OpenEditMenu(object sender, RoutedEventArgs e)
    {
        if (sender is Button
            {
                ContextMenu: { } menu
            } button)
        {
            menu.PlacementTarget = button;
            menu.IsOpen = true;
        }
    }

    /// <summary>Runs one Edit menu item by its stable command tag.</summary>
    async void OnMenuAction(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem
            {
                Tag: string tag
            })
            await Act(tag);
    }

    /// <summary>Returns the exact selected macro step instances for object-level edits.</summary>
    MacroStep[] SelectedSteps()
    {
        // The hash set gives fast membership checks; the result is then rebuilt from the macro's
        // own list.
        var selected = EditorSteps.SelectedItems.Cast<MacroStep>().ToHashSet();
        // Walking the macro's Steps keeps the result in macro order rather than click order, and
        // yields an empty array when no macro is selected.
        return ViewModel.SelectedMacro?.Steps
            .Where(selected.Contains)
            .ToArray() ?? [];
    }

    /// <summary>Commits the focused editable field before using its value.</summary>
    void CheckFields() => main.EnsureValidFields();

    async void OnAction(object sender, RoutedEventArgs e)
    {
        if (sender is Button
            {
                Tag: string tag
            })
            await Act(tag);
    }

    internal async Task Act(string tag)
    {
        // Any exception from a command is shown as the view model's Notice text instead of
        // escaping the async void handlers.
        try
        {
            switch (tag)
            {
                case "pause":
                    // While a test run waits for a step, the pause button advances it instead of
                    // toggling pause.
                    if (ViewModel.IsWaitingForStep)
                        ViewModel.NextTestStep();
                    else
                        ViewModel.TogglePause();
                    return;
                case "next":
                    ViewModel.NextTestStep();
                    return;
                case "floating":
                    main.ToggleFloating();
                    return;
                case "tray":
                    main.HideToTray();
                    return;
                case "stop":
                    await ViewModel.StopAsync();
                    return;
            }

            // Playback commands above bypass this gate; every editing command below is dropped
            // when editing is not allowed.
            if (!ViewModel.CanEdit) return;
            switch (tag)
            {
                case "refresh-targets":
                    ViewModel.RefreshTargets();
                    break;
                case "use-target":
                    ViewModel.UseSelectedTarget();
                    break;
                case "add-point":
                    ViewModel.AddPoint();
                    break;
                case "remove-point":
                    ViewModel.RemovePoint();
                    break;
                case "point-up":
                    ViewModel.MovePoint(-1);
                    break;
                case "point-down":
                    ViewModel.MovePoint(1);
                    break;
                case "capture-new":
                    await ViewModel.CapturePointAsync(true);
                    break;
                case "capture-point":
                    await ViewModel.CapturePointAsync(false);
                    break;
                case "capture-sample":
                    CheckFields();
                    await ViewModel.CapturePointAsync(false, true);
                    break;
                case "pick-step":
                    await ViewModel.PickPositionAsync(true);
                    break;
                case "markers":
                    CheckFields();
                    main.ShowPointMarkers();
                    break;
                case "new-macro":
                    ViewModel.NewMacro();
                    ViewModel.Page = "workbench";
                    break;
                case "add-step":
                    // Committing before and after AddStep keeps an uncommitted field edit from
                    // spanning the insertion.
                    ViewModel.CommitEdit();
                    ViewModel.AddStep((StepKind)NewStepKind.SelectedItem);
                    ViewModel.CommitEdit();
                    ViewModel.Page = "workbench";
                    break;
                case "undo":
                    ViewModel.UndoEdit(false);
                    break;
                case "redo":
                    ViewModel.UndoEdit(true);
                    break;
                case "copy":
                    ViewModel.CopySteps(SelectedSteps());
                    break;
                case "paste":
                    ViewModel.PasteSteps();
                    break;
                case "duplicate":
                    // Duplicating goes through the same copy buffer as copy and paste, so it
                    // replaces whatever was copied before.
                    ViewModel.CopySteps(SelectedSteps());
                    ViewModel.PasteSteps();
                    break;
                case "remove":
                    ViewModel.RemoveSteps(SelectedSteps());
                    break;
                case "wrap-repeat":
                    ViewModel.WrapSteps(SelectedSteps(), false);
                    break;
                case "wrap-if":
                    ViewModel.WrapSteps(SelectedSteps(), true);
                    break;
                case "validate":
                    CheckFields();
                    ViewModel.ValidateMacro();
                    break;
                case "test":
                    CheckFields();
                    await ViewModel.TestMacroAsync();
                    break;
                case "run":
                    CheckFields();
                    await ViewModel.ToggleRunAsync("macros", false);
                    break;
                case "run-points":
                    CheckFields();
                    await ViewModel.ToggleRunAsync("mouse", false);
                    break;
            }
        }
        catch (Exception ex) { ViewModel.Notice = ex.Message; }
    }

    void BeginDrag(object sender, MouseButtonEventArgs e)
    {
        dragStart = e.GetPosition(EditorSteps);
        dragSource = null;
        if (!ViewModel.CanEdit) return;
        DependencyObject? origin = e.OriginalSource as DependencyObject;
        while (origin is not null && origin is not ListBoxItem)
        {
            // Presses on a checkbox or button inside a row are left to that control and never
            // start a drag.
            if (origin is CheckBox or Button) return;
            origin = VisualTreeHelper.GetParent(origin);
        }
        if (origin is not ListBoxItem
            {
                DataContext: MacroStep step
            }) return;
        dragSource = step;
        // Marking the press handled stops the list from collapsing a multi-selection to the
        // clicked row, so the whole group can be dragged; with Ctrl or Shift held, normal
        // selection toggling applies.
        if (EditorSteps.SelectedItems.Count > 1 && EditorSteps.SelectedItems.Contains(step)
            && Keyboard.Modifiers == ModifierKeys.None) e.Handled = true;
    }

    void DragStep(object sender, MouseEventArgs e)
    {
        if (!ViewModel.CanEdit || dragSource is null
            || e.LeftButton != MouseButtonState.Pressed) return;
        Vector offset = e.GetPosition(EditorSteps) - dragStart;
        // The drag starts only once either axis passes its threshold; if both minimums were 4, a
        // move of (3, 2) is ignored but (5, 0) starts the drag.
        if (Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        MacroStep[] dragged = SelectedSteps();
        // If the pressed row is not part of the selection, only that row is dragged.
        if (!dragged.Contains(dragSource)) dragged = [dragSource];
        // Clearing the source means further moves during or after the drag cannot start another
        // drag until the next press.
        dragSource = null;
        DragDrop.DoDragDrop(EditorSteps, new DataObject("Pulse.EditorSteps", dragged),
            DragDropEffects.Move);
    }

    void DropStep(object sender, DragEventArgs e)
    {
        if (!ViewModel.CanEdit || e.Data.GetData("Pulse.EditorSteps")
            is not MacroStep[] dragged) return;
        DependencyObject? origin = e.OriginalSource as DependencyObject;
        while (origin is not null && origin is not ListBoxItem)
            origin = VisualTreeHelper.GetParent(origin);
        // Dropping on a row targets that row's index; dropping on empty list space targets the
        // end.
        int target = origin is ListBoxItem
        {
            DataContext: MacroStep step
        }
            ? ViewModel.SelectedMacro!.Steps.IndexOf(step)
            : ViewModel.SelectedMacro!.Steps.Count;
        // A drop on the lower half of a row inserts after it; with a 30-unit-high row at index 2,
        // a drop at Y 20 gives target 3.
        if (origin is ListBoxItem item
            && e.GetPosition(item).Y > item.ActualHeight / 2) ++target;
        ViewModel.ReorderSteps(dragged, target);
        e.Handled = true;
    }

    async void EditorKeyDown(object sender, KeyEventArgs e)
    {
        // Delete needs no modifier; the letter shortcuts require Ctrl.
        bool control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        string? tag = e.Key switch
        {
            Key.Delete => "remove",
            Key.Z when control => "undo",
            Key.Y when control => "redo",
            Key.C when control => "copy",
            Key.V when control => "paste",
            Key.D when control => "duplicate",
            _ => null
        };
        if (tag is null) return;
        // The key is marked handled before awaiting, so the list does not also process it.
        e.Handled = true;
        await Act(tag);
    }
}
