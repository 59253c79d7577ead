/*
 * Watches the running client for tampering and, on the first sign, reports it to the server and
 * shuts the game down. Each frame _Process adds engine delta to timers. Every 4 engine seconds it
 * compares engine time with Stopwatch time to count speed strikes, and every 8 seconds it starts a
 * background scan for an attached debugger or listed process names. Memory-tamper events, speed
 * strikes and scan hits all lead to TriggerSecurityViolation, whose _hasTriggeredAlert flag lets
 * only the first violation through and stops all further checks. That path posts a JSON report,
 * then disconnects and shows a dialog that quits the game.
 */
using Godot;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Kingdom.Client.Security;

/// <summary>
/// Proactive Client-Side Integrity & Anti-Cheat Guard.
/// Detects Speedhacking (engine delta vs Stopwatch divergence), scans for memory editor/debugger processes
/// and reacts to memory tampering events.
/// </summary>
public partial class AntiCheatManager : Node
{
    /// <summary>
    /// Set in _Ready, so the most recently readied node is the one exposed.
    /// </summary>
    public static AntiCheatManager Instance { get; private set; }

    // Baseline captures
    private long _lastMonotonicTimestamp;
    
    // Accumulators
    private double _accumulatedGodotDelta = 0.0;
    /// <summary>
    /// Counted in engine seconds, so a sped-up engine also reaches the 4-second check sooner in
    /// wall time.
    /// </summary>
    private double _checkIntervalTimer = 0.0;
    /// <summary>
    /// Rises by one per window with a ratio above 1.35 and falls by one, never below zero, per
    /// clean or stalled window; reaching 2 raises a violation.
    /// </summary>
    private int _speedhackStrikeCount = 0;
    
    private double _processScanTimer = 0.0;
    /// <summary>
    /// Set once by the first violation and never cleared.
    /// </summary>
    private bool _hasTriggeredAlert = false;
    /// <summary>
    /// True while a background scan runs, so a new scan starts only after the previous one has
    /// finished.
    /// </summary>
    private bool _isScanningProcesses = false;

    // Known cheat/memory-editor & debugger process signatures
    private static readonly string[] BlacklistedProcesses = new[]
    {
        "cheatengine", "cheatengine-x86_64", "cheatengine-i386", "artmoney",
        "x64dbg", "x32dbg", "ida64", "ida", "processhacker", "charles", "fiddler"
    };

    public override void _Ready()
    {
        Instance = this;
        
        // Establish high-resolution baselines
        _lastMonotonicTimestamp = Stopwatch.GetTimestamp();
        // Accumulators restart together with the Stopwatch baseline so the first window compares
        // engine and wall time over the same span.
        _accumulatedGodotDelta = 0.0;
        _checkIntervalTimer = 0.0;
        _processScanTimer = 0.0;
        _speedhackStrikeCount = 0;

        // Subscribe to memory validation events
        MemoryTamperDetector.OnTamperingDetected += HandleMemoryTamper;
        
        GD.Print("[AntiCheat] Authoritative integrity monitor initialized.");
    }

    public override void _ExitTree()
    {
        // The event is static, so without this it would keep calling into this node after it
        // leaves the tree.
        MemoryTamperDetector.OnTamperingDetected -= HandleMemoryTamper;
    }

    public override void _Process(double delta)
    {
        // After a violation every check stops for good.
        if (_hasTriggeredAlert) return;

        _accumulatedGodotDelta += delta;
        _checkIntervalTimer += delta;
        _processScanTimer += delta;

        // 1. Check Speedhack integrity every 4 seconds
        if (_checkIntervalTimer >= 4.0)
        {
            // Must run before the reset below because it reads the accumulated engine time.
            VerifySpeedhackIntegrity();
            _checkIntervalTimer = 0.0;
            _accumulatedGodotDelta = 0.0;
        }

        // 2. Scan for cheat processes every 8 seconds
        if (_processScanTimer >= 8.0)
        {
            _processScanTimer = 0.0;
            ScanForCheatProcesses();
        }
    }

    private void VerifySpeedhackIntegrity()
    {
        long currentTimestamp = Stopwatch.GetTimestamp();
        // Stopwatch ticks divided by Stopwatch.Frequency give wall seconds since the previous
        // check, or since _Ready for the first one.
        double realElapsed = (double)(currentTimestamp - _lastMonotonicTimestamp) / Stopwatch.Frequency;
        // The baseline moves on even when the window is rejected below, so each window is judged
        // on its own.
        _lastMonotonicTimestamp = currentTimestamp;

        // Measurement window too short to judge reliably
        if (realElapsed <= 0.5)
        {
            return;
        }

        // Real time far exceeds engine time (debugger pause or lag spike): decay strikes
        if (realElapsed > _accumulatedGodotDelta * 1.5)
        {
            // Example: engine 4.0 s against wall 7.0 s exceeds 4.0 × 1.5 = 6.0, so the window
            // counts as a stall and only decays strikes.
            _speedhackStrikeCount = Math.Max(0, _speedhackStrikeCount - 1);
            return;
        }

        // Example: engine 4.0 s over wall 2.8 s gives about 1.43, above 1.35, so a strike is
        // added; 4.0 s over 4.0 s gives 1.0 and a strike is removed.
        double ratio = _accumulatedGodotDelta / realElapsed;

        // Engine acceleration detected
        if (ratio > 1.35)
        {
            _speedhackStrikeCount++;
            GD.PrintErr($"[AntiCheat] Speedhack warning ({_speedhackStrikeCount}/2): Godot={_accumulatedGodotDelta:F2}s vs Real={realElapsed:F2}s (Ratio: {ratio:F2})");

            // Since each clean window subtracts one, starting from zero this takes two flagged
            // windows with no clean window between them.
            if (_speedhackStrikeCount >= 2)
            {
                TriggerSecurityViolation(
                    "SPEEDHACK_DETECTED",
                    $"Game clock manipulated. Ratio: {ratio:F2} (Godot: {_accumulatedGodotDelta:F2}s, Real: {realElapsed:F2}s)",
                    null
                );
            }
        }
        else
        {
            _speedhackStrikeCount = Math.Max(0, _speedhackStrikeCount - 1);
        }
    }

    private void ScanForCheatProcesses()
    {
        if (_isScanningProcesses) return;
        _isScanningProcesses = true;

        // Runs on the thread pool, so findings go back to the main thread through CallDeferred
        // instead of touching nodes here.
        Task.Run(() =>
        {
            try
            {
                // 1. Managed Debugger Check (e.g. dotnet-dump, visual studio debugger, dnspy injected)
                if (Debugger.IsAttached)
                {
                    // This check comes before the platform test, so it applies on every platform.
                    CallDeferred(nameof(TriggerViolationDeferred), 
                        "DEBUGGER_ATTACHED", 
                        "Managed debugger attached to game client process.", 
                        "");
                    return;
                }

                // 2. Process Enumeration (Windows only)
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Skip on non-Windows platforms (e.g. Android sandbox)
                    return;
                }

                var processes = Process.GetProcesses();
                foreach (var p in processes)
                {
                    // A process whose name cannot be read is skipped without ending the scan.
                    try
                    {
                        // Matching is by whole lower-case name, so only a process whose name equals
                        // a listed entry is reported.
                        string name = p.ProcessName.ToLowerInvariant();
                        foreach (var badName in BlacklistedProcesses)
                        {
                            if (name == badName)
                            {
                                CallDeferred(nameof(TriggerViolationDeferred),
                                    "CHEAT_ENGINE_PROCESS",
                                    $"Blacklisted cheat/debugging tool process running: {p.ProcessName}",
                                    p.ProcessName);
                                // Only the first match is reported; the finally block still clears
                                // the scanning flag.
                                return;
                            }
                        }
                    }
                    catch { /* skip process access errors */ }
                }
            }
            catch (Exception ex)
            {
                GD.PrintErr("[AntiCheat] Process scan error: " + ex.Message);
            }
            finally
            {
                _isScanningProcesses = false;
            }
        });
    }

    private void TriggerViolationDeferred(string violationType, string details, string processName)
    {
        // Turns the empty string from the scan back into null, so reports without a process carry
        // null.
        TriggerSecurityViolation(violationType, details, string.IsNullOrEmpty(processName) ? null : processName);
    }

    private void HandleMemoryTamper(string details)
    {
        TriggerSecurityViolation("MEMORY_CORRUPTION", details, null);
    }

    /// <summary>
    /// The report is awaited before the popup, and SendSecurityReportAsync catches its own errors,
    /// so the popup still appears when sending fails.
    /// </summary>
    private async void TriggerSecurityViolation(string violationType, string details, string processName)
    {
        if (_hasTriggeredAlert) return;
        // The flag is set before the first await, so any call arriving while the report is in
        // flight returns at once.
        _hasTriggeredAlert = true;

        GD.PrintErr($"🛡️ [AntiCheat ALERT] {violationType}: {details}");
        
        // Dispatch report to server telemetry
        await SendSecurityReportAsync(violationType, details, processName);

        // Lock UI and show security popup
        ShowSecurityShutdownPopup(violationType, details);
    }

    private async Task SendSecurityReportAsync(string violationType, string details, string processName)
    {
        try
        {
            // Uses the network client's server address when one exists, otherwise a fixed default.
            string serverBase = NetworkClient.Instance?.ServerUrl ?? "https://play.game-server.example";
            string url = $"{serverBase}/api/anticheat/report";
            using var http = Kingdom.Client.Content.ContentTransport.CreatePinnedHttpClient();

            // Attach session headers if user is actively authenticated
            if (!string.IsNullOrEmpty(NetworkClient.Instance?.AuthToken))
            {
                // A bearer header is attached only when a non-empty token is held.
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", NetworkClient.Instance.AuthToken);
            }

            // The anonymous type's property names become the JSON keys violationType, details and
            // processName.
            var payload = new
            {
                violationType,
                details,
                processName
            };

            var json = JsonSerializer.Serialize(payload);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            // The response status is not read; only thrown exceptions reach the log below.
            await http.PostAsync(url, content);
        }
        catch (Exception ex)
        {
            GD.PrintErr("[AntiCheat] Failed to dispatch security telemetry: " + ex.Message);
        }
    }

    private void ShowSecurityShutdownPopup(string violationType, string details)
    {
        // Disconnect websocket / local sim state
        try { NetworkClient.Instance?.Disconnect(); } catch { }

        // Exclusive keeps the dialog modal over the rest of the UI.
        var popup = new AcceptDialog
        {
            Title = "🛡️ RichKingdom Anti-Cheat Watchdog",
            DialogText = $"Security Violation Detected:\n\n[{violationType}]\n{details}\n\nTo ensure fair play and prevent tampering, unauthorized software or speed modifications are prohibited. The client will now exit.",
            Exclusive = true
        };

        // Exit gracefully on click or button
        popup.Confirmed += () => GetTree().Quit();
        AddChild(popup);
        // Either confirming the dialog or the 6-second scene-tree timer quits the game, so the
        // exit happens even if the dialog is left open.
        popup.PopupCentered();

        // Quit automatically after 6 seconds even if the dialog is not dismissed
        GetTree().CreateTimer(6.0).Timeout += () => GetTree().Quit();
    }
}
