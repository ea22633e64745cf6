/*
 * Measures the idle cost of the main window while it holds a 10,000-step macro. It loads a
 * generated macro in the dark theme and lets the UI settle. Then it samples two 2.5-second
 * windows, first with the window visible and then hidden, and writes the results to the output
 * path as indented JSON. Each sample records wall time, CPU time, managed allocation, view-model
 * change notifications, working set, private bytes and handle count.
 */
using Pulse.Core;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Pulse.App;

internal static class UiProfiler
{
    internal static async Task RunAsync(MainWindow window, string output)
    {
        window.ViewModel.Settings.Theme = ThemePreference.Dark;
        var macro = new Macro { Name = "10,000-step profiling fixture" };
        // The fixture holds 10,000 delay steps of 10 ms each, a large list that stays cheap to
        // build.
        for (var i = 0; i < 10_000; i++) macro.Steps.Add(new MacroStep { Kind = StepKind.Delay, DurationMs = 10 });
        window.ViewModel.Macros.Add(macro);
        window.ViewModel.SelectedMacro = macro;
        System.Windows.Input.Keyboard.ClearFocus();
        // Two seconds let layout and rendering of the new selection finish before any measuring
        // starts.
        await Task.Delay(2_000);
        var results = new List<object>();
        // Visible runs first because the window is hidden for the second pass and never shown
        // again.
        foreach (var visible in new[] { true, false })
        {
            if (!visible) window.Hide();
            await Task.Delay(300);
            // Collecting, finalizing and collecting again clears garbage left over from setup
            // before the baseline is taken.
            GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
            var notifications = 0;
            // Counts every PropertyChanged raised on the view model during the idle window. It is
            // detached afterwards so the second pass starts from zero.
            PropertyChangedEventHandler counter = (_, _) => notifications++;
            window.ViewModel.PropertyChanged += counter;
            using var process = Process.GetCurrentProcess();
            var cpu = process.TotalProcessorTime;
            var allocated = GC.GetTotalAllocatedBytes(true);
            var clock = Stopwatch.StartNew();
            await Task.Delay(2_500);
            clock.Stop();
            window.ViewModel.PropertyChanged -= counter;
            // The process snapshot is stale until it is refreshed, so memory and handle figures
            // reflect the end of the window.
            process.Refresh();
            results.Add(new
            {
                visible, millis = clock.Elapsed.TotalMilliseconds,
                cpuMs = (process.TotalProcessorTime - cpu).TotalMilliseconds,
                allocatedBytes = GC.GetTotalAllocatedBytes(true) - allocated,
                notifications,
                workingSet = process.WorkingSet64, privateBytes = process.PrivateMemorySize64,
                handles = process.HandleCount,
                note = "In-memory 10,000-step library. No input hooks, tray icon or autosave. Windows desktop may be locked."
            });
        }
        // Resolving the full path first means that a bare file name yields the current directory
        // instead of a null directory name.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        File.WriteAllText(output, JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));
    }
}
