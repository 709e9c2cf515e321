/*
 * Drives the live dictation session through a scripted run and reports the result as JSON. Each
 * cycle requires the session to be Ready, presses the chord, holds for the set time, clicks stop,
 * then waits for the journal's Recorded event to hand back that cycle's record. With recording
 * enabled it also runs one recording of the same length after the cycles. It writes the summary
 * file and returns 0 only when every cycle pasted.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FendeLix.Core;

/// <summary>
/// --stand: drives the real session --cycles times, each phrase held --hold seconds, adds a
/// recording with --record, and writes --summary. 0 when every cycle pasted.
/// </summary>
public static class Stand
{
    public static async Task<int> Run(Dictation dictation)
    {
        var run = Program.Run;
        var hold = TimeSpan.FromSeconds(run.HoldSeconds);
        // Per-cycle timeout, also used for the recording: CloudWait 30 gives 90 seconds.
        var wait = TimeSpan.FromSeconds(60 + run.CloudWait);
        var cycles = new JsonArray();
        bool allPasted = true;
        for (int cycle = 1; cycle <= run.Cycles; cycle++)
        {
            // RunContinuationsAsynchronously keeps whoever raises Recorded from running the rest
            // of this loop inline; TrySetResult ignores a second record in the same cycle.
            var recorded = new TaskCompletionSource<DictationRecord>(TaskCreationOptions.RunContinuationsAsynchronously);
            void Took(DictationRecord record) => recorded.TrySetResult(record);
            // Subscribed before the chord so a fast record is not missed; the finally removes it
            // so a record arriving after a timeout never lands in a later cycle's entry.
            Journal.Recorded += Took;
            try
            {
                if (dictation.Session.Now.State != State.Ready)
                {
                    // A cycle that is not Ready is logged with the session's text and error
                    // joined, and the loop moves to the next cycle without pressing anything.
                    cycles.Add(new JsonObject { ["cycle"] = cycle, ["outcome"] = "not_ready", ["error"] = dictation.Session.Now.Text + dictation.Session.Now.Error });
                    allPasted = false;
                    continue;
                }
                dictation.Session.Chord(Stopwatch.GetTimestamp(), Native.GetForegroundWindow());
                await Task.Delay(hold);
                dictation.Session.StopClicked();
                var done = await Task.WhenAny(recorded.Task, Task.Delay(wait));
                if (done != recorded.Task)
                {
                    cycles.Add(new JsonObject { ["cycle"] = cycle, ["outcome"] = "timeout" });
                    allPasted = false;
                    continue;
                }
                var record = recorded.Task.Result;
                // The cycle entry is the whole record serialized, with its cycle number added.
                var line = JsonSerializer.SerializeToNode(record)!.AsObject();
                line["cycle"] = cycle;
                cycles.Add(line);
                // Once any cycle fails, allPasted stays false.
                allPasted &= record.Outcome == "pasted";
                Journal.Log($"[STAND] cycle {cycle}: {record.Outcome} \"{record.Pasted}\"");
            }
            finally { Journal.Recorded -= Took; }
        }
        var summary = new JsonObject { ["cycles"] = cycles, ["pasted"] = allPasted };
        if (run.Record)
        {
            var kept = new TaskCompletionSource<RecSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
            dictation.Recorder.Changed += snapshot => { if (snapshot.State == RecState.Idle) kept.TrySetResult(snapshot); };
            dictation.ToggleRecording();
            await Task.Delay(hold);
            // Elapsed is read before stopping, so the reported length is the time actually held.
            var seconds = dictation.Recorder.Elapsed.TotalSeconds;
            dictation.StopRecording(keep: true);
            var done = await Task.WhenAny(kept.Task, Task.Delay(wait));
            summary["recording"] = new JsonObject
            {
                ["seconds"] = Math.Round(seconds, 2),
                ["error"] = done == kept.Task ? kept.Task.Result.Error : "timeout",
            };
        }
        Journal.Flush();
        // GetFullPath gives a bare file name its directory, so GetDirectoryName never returns
        // empty.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(run.Summary))!);
        await File.WriteAllTextAsync(run.Summary, summary.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }));
        return allPasted ? 0 : 1;
    }
}
