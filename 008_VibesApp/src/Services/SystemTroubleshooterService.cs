/*
 * Gathers a diagnostic snapshot of the machine and answers a free-text troubleshooting question
 * from it. The snapshot covers ready drives, the largest processes by memory, non-loopback
 * adapters and, on Windows, recent System event-log warnings and errors, each gated by a flag on
 * the spec. CollectSnapshotAsync builds the synchronous part first and then attaches the event
 * query's result through a record `with` copy. AnswerAsync reads only the snapshot carried in the
 * question, so a snapshot must be collected before asking. Most read failures become warning
 * strings or empty lists instead of exceptions, and the answer is assembled as evidence lines plus
 * suggested-action lines.
 */
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using SydeTor.Chat;
using SydeTor.Vibes.Models;

namespace Vibes.App.Services;

public sealed class SystemTroubleshooterService : ISystemTroubleshooterService
{
    /// <summary>
    /// Passed as the function identifier on every vision request made by AnswerAsync.
    /// </summary>
    public const string FunctionType = "vibe-troubleshooter";
    private readonly IVisionDescriptionService _vision;

    /// <summary>
    /// Prompt sent unchanged with each attached screenshot, and its reply is stored as a single
    /// evidence line.
    /// </summary>
    private const string VisionInstructions =
        "The user attached this screenshot while troubleshooting a problem with their computer/OS.\r\n" +
        "Transcribe any visible error messages, dialog text, or error codes exactly; describe what\r\n" +
        "application or system surface is shown; and call out anything that looks like the actual\r\n" +
        "symptom (a crash dialog, a red/warning indicator, an unusual state). Reply with the\r\n" +
        "description only, no preamble.";

    public SystemTroubleshooterService(IVisionDescriptionService vision)
    {
        _vision = vision;
    }

    /// <summary>
    /// The two collection steps run one after the other. CollectCore returns an empty RecentEvents
    /// list, which the event-log result then replaces, so callers always receive both parts
    /// together.
    /// </summary>
    public async Task<SystemTroubleshooterSnapshot> CollectSnapshotAsync(
        VibeSystemTroubleshooterSpec spec,
        CancellationToken ct = default)
    {
        // CollectCore does blocking enumeration of drives, processes and adapters, so it runs on a
        // thread-pool thread instead of the caller's context.
        var snapshot = await Task.Run(() => CollectCore(spec, ct), ct).ConfigureAwait(false);
        var events = await CollectRecentEventsAsync(spec, ct).ConfigureAwait(false);
        return snapshot with { RecentEvents = events };
    }

    public async Task<SystemTroubleshooterAnswer> AnswerAsync(
        SystemTroubleshooterQuestion question,
        CancellationToken ct = default)
    {
        // The lower-cased copy feeds MentionsAny's ordinal substring checks, so every keyword
        // listed below must itself be lowercase to match.
        var text = question.Question.Trim();
        var lower = text.ToLowerInvariant();
        var evidence = new List<string>();
        var actions = new List<string>();
        var answer = new StringBuilder();

        // This header is always appended, so the final answer text is never empty, even when no
        // evidence or actions are produced.
        answer.AppendLine("I checked the current diagnostic snapshot and narrowed this down from the signals Vibes can read safely.");

        // Vision pass first, before the symptom-keyword dispatch below: a screenshot (error dialog,
        // BSOD-adjacent screen, tray/WiFi indicator area) is usually the only specific signal the
        // user can attach for a problem their keyboard snapshot doesn't cover well, and the
        // transcription lands in AnswerAsync's own `evidence` list so the symptom-specific
        // guidance below ("AddPerformanceGuidance"/"AddNetworkGuidance"/...) and the eventual
        // response all see it the same way precollected deterministic diagnostics do.
        if (question.Images.Count > 0)
        {
            // Images are described one at a time, in attachment order. A failure from the vision
            // service is not caught here and ends the whole answer. Screenshot lines enter
            // evidence before the category lines, so they take up slots within the eight rendered
            // evidence items.
            foreach (var image in question.Images)
            {
                var description = await _vision
                    .DescribeAsync(FunctionType, image, VisionInstructions, ct)
                    .ConfigureAwait(false);
                evidence.Add($"Screenshot ({image.FileName}): {description}");
            }
            actions.Add("Correlate what the screenshot shows above with the OS snapshot evidence below.");
        }

        // Only the first matching category runs, so the order of checks decides ties. For example,
        // "my wifi is slow" matches "slow" and gets performance guidance, not network guidance.
        // Any question with no match falls through to the general summary.
        if (MentionsAny(lower, "slow", "sluggish", "lag", "freeze", "hang", "performance", "hot", "fan"))
            AddPerformanceGuidance(question.Snapshot, evidence, actions);
        else if (MentionsAny(lower, "network", "internet", "wifi", "wi-fi", "ethernet", "connection", "dns", "vpn"))
            AddNetworkGuidance(question.Snapshot, evidence, actions);
        else if (MentionsAny(lower, "disk", "drive", "storage", "space", "full"))
            AddDiskGuidance(question.Snapshot, evidence, actions);
        else if (MentionsAny(lower, "memory", "out of memory") || Regex.IsMatch(lower, @"\bram\b"))
            AddMemoryGuidance(question.Snapshot, evidence, actions);
        else if (MentionsAny(lower, "crash", "crashed", "blue screen", "bsod", "reboot", "restart", "error", "did what it did"))
            AddCrashGuidance(question.Snapshot, evidence, actions);
        else
            AddGeneralGuidance(question.Snapshot, evidence, actions);

        // The rendered text shows at most eight evidence lines and six actions. The returned
        // record still carries the complete lists.
        if (evidence.Count > 0)
        {
            answer.AppendLine();
            answer.AppendLine("What I found:");
            foreach (var item in evidence.Take(8))
                answer.AppendLine("- " + item);
        }

        if (actions.Count > 0)
        {
            answer.AppendLine();
            answer.AppendLine("Try next:");
            foreach (var item in actions.Take(6))
                answer.AppendLine("- " + item);
        }

        // Trim drops the trailing newline that the last AppendLine leaves behind.
        return new SystemTroubleshooterAnswer(answer.ToString().Trim(), evidence, actions);
    }

    /// <summary>
    /// Each section is skipped entirely when its spec flag is off, which leaves its list empty. A
    /// failure on one item is recorded and the loop continues, while a failure in the enumeration
    /// itself adds one warning for the whole section.
    /// </summary>
    private static SystemTroubleshooterSnapshot CollectCore(VibeSystemTroubleshooterSpec spec, CancellationToken ct)
    {
        var warnings = new List<string>();
        var drives = new List<SystemDriveInfo>();
        var processes = new List<SystemProcessInfo>();
        var networks = new List<SystemNetworkInfo>();

        if (spec.AllowDiagnostics)
        {
            try
            {
                foreach (var drive in DriveInfo.GetDrives())
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        // Drives that are not ready are skipped without a warning, so they simply
                        // do not appear in the snapshot.
                        if (!drive.IsReady)
                            continue;
                        drives.Add(new SystemDriveInfo(drive.Name, drive.DriveType.ToString(), drive.TotalSize, drive.AvailableFreeSpace));
                    }
                    catch (Exception ex)
                    {
                        warnings.Add($"Could not read drive {drive.Name}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                warnings.Add("Could not enumerate drives: " + ex.Message);
            }
        }

        if (spec.AllowProcessInspection)
        {
            try
            {
                foreach (var process in Process.GetProcesses())
                {
                    ct.ThrowIfCancellationRequested();
                    // Every Process returned by GetProcesses is disposed, including ones whose
                    // metadata read throws and are left out.
                    using (process)
                    {
                        try
                        {
                            processes.Add(new SystemProcessInfo(
                                process.ProcessName,
                                process.Id,
                                process.WorkingSet64,
                                SafeStartTime(process)));
                        }
                        catch
                        {
                            // Protected processes can throw. The snapshot should still use
                            // whatever process metadata the OS will expose.
                        }
                    }
                }

                // All readable processes are gathered first and only then cut to the twelve with
                // the largest working sets. AddTopProcesses relies on this descending order.
                processes = processes
                    .OrderByDescending(p => p.WorkingSetBytes)
                    .Take(12)
                    .ToList();
            }
            catch (Exception ex)
            {
                warnings.Add("Could not enumerate processes: " + ex.Message);
            }
        }

        if (spec.AllowNetworkInspection)
        {
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    ct.ThrowIfCancellationRequested();
                    // Loopback adapters are excluded here, which is why the network guidance can
                    // describe its adapter counts as non-loopback.
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;
                    // The adapter is still listed with an empty address array when its IP
                    // properties cannot be read.
                    var addresses = Array.Empty<string>();
                    try
                    {
                        // Only IPv4 unicast addresses are kept.
                        addresses = nic.GetIPProperties().UnicastAddresses
                            .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            .Select(a => a.Address.ToString())
                            .ToArray();
                    }
                    catch
                    {
                        // Some virtual/disabled adapters expose status before address data.
                    }
                    networks.Add(new SystemNetworkInfo(
                        nic.Name,
                        nic.NetworkInterfaceType.ToString(),
                        nic.OperationalStatus.ToString(),
                        nic.Speed,
                        addresses));
                }
            }
            catch (Exception ex)
            {
                warnings.Add("Could not enumerate network adapters: " + ex.Message);
            }
        }

        // Working-set figures are read before the finally block disposes this handle.
        var currentProcess = Process.GetCurrentProcess();
        try
        {
            return new SystemTroubleshooterSnapshot(
                CapturedLocal: DateTimeOffset.Now,
                MachineName: Environment.MachineName,
                UserName: Environment.UserName,
                OSDescription: RuntimeInformation.OSDescription,
                FrameworkDescription: RuntimeInformation.FrameworkDescription,
                ProcessArchitecture: RuntimeInformation.ProcessArchitecture.ToString(),
                ProcessorCount: Environment.ProcessorCount,
                CurrentProcessWorkingSetBytes: currentProcess.WorkingSet64,
                ManagedHeapBytes: GC.GetTotalMemory(false),
                Drives: drives,
                TopProcesses: processes,
                Networks: networks,
                RecentEvents: Array.Empty<SystemEventInfo>(),
                Warnings: warnings);
        }
        finally
        {
            currentProcess.Dispose();
        }
    }

    private static async Task<IReadOnlyList<SystemEventInfo>> CollectRecentEventsAsync(
        VibeSystemTroubleshooterSpec spec,
        CancellationToken ct)
    {
        // Event collection only happens on Windows with diagnostics allowed. Otherwise the
        // snapshot keeps its empty event list.
        if (!OperatingSystem.IsWindows() || !spec.AllowDiagnostics)
            return Array.Empty<SystemEventInfo>();

        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = "wevtutil.exe",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // The arguments ask wevtutil to query the System log in text format for eight entries,
            // newest first, limited to levels 1 to 3, the critical, error and warning levels.
            process.StartInfo.ArgumentList.Add("qe");
            process.StartInfo.ArgumentList.Add("System");
            process.StartInfo.ArgumentList.Add("/c:8");
            process.StartInfo.ArgumentList.Add("/rd:true");
            process.StartInfo.ArgumentList.Add("/f:text");
            process.StartInfo.ArgumentList.Add("/q:*[System[(Level=1 or Level=2 or Level=3)]]");

            process.Start();
            // Reading stdout starts before waiting on the process, so the child cannot block on a
            // full output pipe while this method waits for it to exit.
            var outputTask = process.StandardOutput.ReadToEndAsync(ct);
            var waitTask = process.WaitForExitAsync(ct);
            // The wait is capped at four seconds. Cancelling ct completes the delay task early, so
            // cancellation also takes the kill-and-return-empty path rather than throwing.
            var completed = await Task.WhenAny(waitTask, Task.Delay(TimeSpan.FromSeconds(4), ct)).ConfigureAwait(false);
            if (completed != waitTask)
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                    // Diagnostics are optional; a stuck event-log query should not block chat.
                }
                return Array.Empty<SystemEventInfo>();
            }

            // The output is awaited only after the process has exited, so it contains everything
            // wevtutil wrote.
            return ParseEvents(await outputTask.ConfigureAwait(false));
        }
        catch
        {
            return Array.Empty<SystemEventInfo>();
        }
    }

    /// <summary>
    /// Text-format wevtutil output is split into CRLF blank-line-separated blocks, and labelled
    /// fields are pulled out of each block. The message is taken to be the first non-empty line
    /// that has no colon and is not an "Event[" header. Missing fields get placeholders, for
    /// example provider "System", event ID "?" and a generic message.
    /// </summary>
    private static IReadOnlyList<SystemEventInfo> ParseEvents(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
            return Array.Empty<SystemEventInfo>();

        var events = new List<SystemEventInfo>();
        foreach (var block in output.Split("\r\n\r\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var provider = FindLineValue(block, "Source:");
            var eventId = FindLineValue(block, "Event ID:");
            var level = FindLineValue(block, "Level:");
            var date = FindLineValue(block, "Date:");
            var message = block.Split('\n')
                .Select(line => line.Trim())
                .FirstOrDefault(line => line.Length > 0
                    && !line.StartsWith("Event[", StringComparison.OrdinalIgnoreCase)
                    && !line.Contains(":", StringComparison.Ordinal));

            events.Add(new SystemEventInfo(
                string.IsNullOrWhiteSpace(provider) ? "System" : provider,
                string.IsNullOrWhiteSpace(eventId) ? "?" : eventId,
                string.IsNullOrWhiteSpace(level) ? "Warning/Error" : level,
                string.IsNullOrWhiteSpace(date) ? "" : date,
                string.IsNullOrWhiteSpace(message) ? "Recent system warning or error" : message));
        }

        // The cap of eight matches the /c:8 count requested from wevtutil.
        return events.Take(8).ToList();
    }

    /// <summary>
    /// Returns the text after the first line starting with the label, compared case-insensitively.
    /// For example, "Event ID: 41" with label "Event ID:" yields "41". Trim also removes the '\r'
    /// left by splitting on '\n'. Returns null when no line starts with the label.
    /// </summary>
    private static string? FindLineValue(string block, string label)
    {
        foreach (var line in block.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith(label, StringComparison.OrdinalIgnoreCase))
                return trimmed[label.Length..].Trim();
        }
        return null;
    }

    /// <summary>
    /// A start-time read that throws becomes null, so the process still appears in the memory list.
    /// </summary>
    private static DateTimeOffset? SafeStartTime(Process process)
    {
        try
        {
            return process.StartTime;
        }
        catch
        {
            // Some processes deny start-time reads. The memory list is still useful.
            return null;
        }
    }

    private static void AddPerformanceGuidance(
        SystemTroubleshooterSnapshot s,
        List<string> evidence,
        List<string> actions)
    {
        // Memory hogs and low-disk drives are the two snapshot signals offered as evidence for a
        // performance complaint.
        AddTopProcesses(s, evidence);
        AddLowDiskEvidence(s, evidence);
        actions.Add("Sort Task Manager by CPU and Memory while the slowdown is happening; compare the top process with the snapshot above.");
        actions.Add("If the machine is slow right after wake/startup, wait five minutes and collect another snapshot to see whether indexing, updates, or security scanning settled.");
    }

    private static void AddNetworkGuidance(
        SystemTroubleshooterSnapshot s,
        List<string> evidence,
        List<string> actions)
    {
        // At most six adapters are listed. Any adapter without addresses shows "IP none" via
        // DefaultIfEmpty.
        foreach (var network in s.Networks.Take(6))
        {
            evidence.Add($"{network.Name}: {network.Status}, {network.Type}, {FormatSpeed(network.SpeedBitsPerSecond)}, IP {string.Join(", ", network.Addresses.DefaultIfEmpty("none"))}");
        }

        // The status comparison ignores case. An empty adapter list also produces this line.
        if (!s.Networks.Any(n => string.Equals(n.Status, "Up", StringComparison.OrdinalIgnoreCase)))
            evidence.Add("No non-loopback network adapter currently reports Up.");

        actions.Add("Toggle the affected Wi-Fi/VPN/Ethernet connection off and on, then collect another snapshot.");
        actions.Add("If only VPN is broken, disconnect VPN and test the same site before changing DNS or adapter settings.");
    }

    private static void AddDiskGuidance(
        SystemTroubleshooterSnapshot s,
        List<string> evidence,
        List<string> actions)
    {
        // With includeHealthy set, every drive is listed, not just those under the 15% free
        // threshold.
        AddLowDiskEvidence(s, evidence, includeHealthy: true);
        actions.Add("Free space first on any drive below 10% available; Windows updates and app caches can fail or stall below that.");
        actions.Add("Check Settings > System > Storage for the largest cleanup categories before deleting app data manually.");
    }

    private static void AddMemoryGuidance(
        SystemTroubleshooterSnapshot s,
        List<string> evidence,
        List<string> actions)
    {
        AddTopProcesses(s, evidence);
        // These figures describe the app's own process, read when the snapshot was taken: its
        // working set and its managed heap as reported by the GC without forcing a collection.
        evidence.Add($"Vibes process memory: {FormatBytes(s.CurrentProcessWorkingSetBytes)} working set; managed heap {FormatBytes(s.ManagedHeapBytes)}.");
        actions.Add("Close or restart the largest nonessential process and collect another snapshot to see whether memory pressure returns.");
    }

    private static void AddCrashGuidance(
        SystemTroubleshooterSnapshot s,
        List<string> evidence,
        List<string> actions)
    {
        // An empty event list here can mean a non-Windows machine, diagnostics switched off, a
        // timed-out query or a log with nothing to report. The snapshot does not say which.
        if (s.RecentEvents.Count == 0)
            evidence.Add("No recent System event warnings/errors were readable from the current snapshot.");
        // Only the first five events are shown. Because of /rd:true these are the newest ones.
        foreach (var item in s.RecentEvents.Take(5))
            evidence.Add($"{item.TimeLocal} {item.Provider} event {item.EventId} ({item.Level}): {item.Message}");

        AddTopProcesses(s, evidence);
        actions.Add("Open Reliability Monitor and line up the failure time with the event IDs above.");
        actions.Add("If the issue repeats after a reboot, collect a snapshot immediately after the next occurrence so the recent events are still close to the symptom.");
    }

    private static void AddGeneralGuidance(
        SystemTroubleshooterSnapshot s,
        List<string> evidence,
        List<string> actions)
    {
        // Appends "s" to "processor" unless the count is exactly one, and the same rule applies to
        // the adapter count below.
        evidence.Add($"{s.MachineName} is running {s.OSDescription} on {s.ProcessArchitecture} with {s.ProcessorCount} logical processor{(s.ProcessorCount == 1 ? "" : "s")}.");
        AddLowDiskEvidence(s, evidence);
        AddTopProcesses(s, evidence);
        // Unlike AddNetworkGuidance, this Up count uses an exact, case-sensitive match.
        if (s.Networks.Count > 0)
            evidence.Add($"{s.Networks.Count} non-loopback network adapter{(s.Networks.Count == 1 ? "" : "s")} detected; {s.Networks.Count(n => n.Status == "Up")} report Up.");
        actions.Add("Ask a more specific question like 'why is it slow', 'why did it crash', 'why is Wi-Fi broken', or 'why is my disk full' and collect a fresh snapshot after the symptom happens.");
    }

    /// <summary>
    /// Takes the first five entries, which are the five largest by working set because of the
    /// ordering done in CollectCore.
    /// </summary>
    private static void AddTopProcesses(SystemTroubleshooterSnapshot s, List<string> evidence)
    {
        foreach (var process in s.TopProcesses.Take(5))
            evidence.Add($"{process.Name} ({process.ProcessId}) is using {FormatBytes(process.WorkingSetBytes)} memory.");
    }

    /// <summary>
    /// A drive is reported when less than 15% of it is free, or always when includeHealthy is set.
    /// A drive with zero or negative total size counts as 0% free and is therefore always reported.
    /// For example, 20 GB free of 200 GB gives a ratio of 0.10, shown as about "10% free".
    /// </summary>
    private static void AddLowDiskEvidence(
        SystemTroubleshooterSnapshot s,
        List<string> evidence,
        bool includeHealthy = false)
    {
        foreach (var drive in s.Drives)
        {
            var freeRatio = drive.TotalBytes <= 0 ? 0 : (double)drive.FreeBytes / drive.TotalBytes;
            if (freeRatio < 0.15 || includeHealthy)
                evidence.Add($"{drive.Name} has {FormatBytes(drive.FreeBytes)} free of {FormatBytes(drive.TotalBytes)} ({freeRatio:P0} free).");
        }
    }

    /// <summary>
    /// This is a plain ordinal substring test, so callers pass text that has already been
    /// lower-cased.
    /// </summary>
    private static bool MentionsAny(string text, params string[] terms)
        => terms.Any(term => text.Contains(term, StringComparison.Ordinal));

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or the unit reaches TB, and negative input is
    /// clamped to 0. For example, 1536 becomes 1.5 KB, and 5,368,709,120 becomes 5 GB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = Math.Max(0, bytes);
        int index = 0;
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }
        return $"{value:0.#} {units[index]}";
    }

    /// <summary>
    /// Uses decimal megabits, not binary units. For example, 100,000,000 bits per second gives "100
    /// Mbps", and zero or a negative value gives "unknown speed".
    /// </summary>
    private static string FormatSpeed(long bitsPerSecond)
    {
        if (bitsPerSecond <= 0)
            return "unknown speed";
        var mbps = bitsPerSecond / 1_000_000d;
        return $"{mbps:0.#} Mbps";
    }
}

/// <summary>
/// Snapshot is the data AnswerAsync reasons over. Images may be empty, and in that case the vision
/// pass is skipped.
/// </summary>
public sealed record SystemTroubleshooterQuestion(
    string Question,
    SystemTroubleshooterSnapshot Snapshot,
    IReadOnlyList<ChatImageAttachment> Images);

/// <summary>
/// Evidence and SuggestedActions hold the complete lists, while Answer contains only the first
/// eight and six of them respectively.
/// </summary>
public sealed record SystemTroubleshooterAnswer(
    string Answer,
    IReadOnlyList<string> Evidence,
    IReadOnlyList<string> SuggestedActions);
