using System;
using System.Collections.Generic;
using System.Linq;
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services;

public static class OcrAccelerationSelector
{
    /// <summary>
    /// Order of preference for Auto mode. CPU comes last, so it is picked only when no accelerated
    /// provider is present.
    /// </summary>
    private static readonly string[] AutoPriority =
    {
        "CUDAExecutionProvider",
        "DmlExecutionProvider",
        "OpenVINOExecutionProvider",
        "CPUExecutionProvider",
    };

    private static readonly string[] GpuPriority =
    {
        "CUDAExecutionProvider",
        "DmlExecutionProvider",
    };

    /// <summary>
    /// Turns a requested OCR acceleration mode and an ONNX provider probe into a concrete
    /// selection. The selection holds the applied mode, the primary provider, a fallback chain and
    /// a reason code. CPU is always added to the available list. Each mode builds its chain only
    /// from providers that are present, and CPU ends most chains. BuildSelection takes the first
    /// chain entry as the selected provider. FormatSelectionLog renders a selection as one log
    /// line.
    /// </summary>
    public static OcrAccelerationSelection Resolve(
        OcrAccelerationMode requested,
        OnnxProviderProbeResult probe)
    {
        if (probe is null)
        {
            throw new ArgumentNullException(nameof(probe));
        }

        // A missing provider list counts as empty. CPU is appended when absent, so the list handed
        // back in the selection can contain CPU even if the probe did not report it. This also
        // keeps the Auto chain from ever being empty.
        IReadOnlyList<string> available = probe.AvailableProviders ?? Array.Empty<string>();
        if (!available.Contains("CPUExecutionProvider", StringComparer.Ordinal))
        {
            var withCpu = new List<string>(available.Count + 1);
            withCpu.AddRange(available);
            withCpu.Add("CPUExecutionProvider");
            available = withCpu;
        }

        // A failed probe ignores the provider list and forces CPU. Only a non-CPU request counts
        // as a fallback; for example, requesting Gpu gives fellBackToCpu true with reason
        // "probe_failed".
        if (!probe.ProbeSucceeded)
        {
            return new OcrAccelerationSelection(
                requested,
                OcrAccelerationMode.Cpu,
                "CPUExecutionProvider",
                new[] { "CPUExecutionProvider" },
                available,
                requested != OcrAccelerationMode.Cpu,
                "probe_failed");
        }

        switch (requested)
        {
            case OcrAccelerationMode.Cpu:
                return BuildSelection(
                    requested, OcrAccelerationMode.Cpu,
                    new[] { "CPUExecutionProvider" },
                    available, fellBackToCpu: false, reason: "matched_exact");

            case OcrAccelerationMode.Gpu:
                // gpuMatched is computed before CPU is appended, so it reflects only CUDA or
                // DirectML. For example, with available [Dml, CPU], the chain becomes [Dml, CPU]
                // and the applied mode is Gpu. With only [CPU], the chain becomes [CPU], the
                // applied mode is Cpu and the reason is "fallback_unavailable".
                var gpuChain = BuildChainFromPriority(GpuPriority, available);
                var gpuMatched = gpuChain.Count > 0;
                if (gpuChain.Count == 0 || !string.Equals(gpuChain[^1], "CPUExecutionProvider", StringComparison.Ordinal))
                {
                    gpuChain = new List<string>(gpuChain) { "CPUExecutionProvider" };
                }
                return BuildSelection(
                    requested,
                    applied: gpuMatched ? OcrAccelerationMode.Gpu : OcrAccelerationMode.Cpu,
                    chain: gpuChain,
                    available: available,
                    fellBackToCpu: !gpuMatched,
                    reason: gpuMatched ? "matched_exact" : "fallback_unavailable");

            // OpenVINO has no priority list. It is either the first entry ahead of CPU or absent,
            // in which case the chain is CPU alone.
            case OcrAccelerationMode.OpenVINO:
                var ovAvailable = available.Contains("OpenVINOExecutionProvider", StringComparer.Ordinal);
                var ovChain = ovAvailable
                    ? new[] { "OpenVINOExecutionProvider", "CPUExecutionProvider" }
                    : new[] { "CPUExecutionProvider" };
                return BuildSelection(
                    requested,
                    applied: ovAvailable ? OcrAccelerationMode.OpenVINO : OcrAccelerationMode.Cpu,
                    chain: ovChain,
                    available: available,
                    fellBackToCpu: !ovAvailable,
                    reason: ovAvailable ? "matched_exact" : "fallback_unavailable");

            // Unknown enum values are handled the same way as Auto.
            case OcrAccelerationMode.Auto:
            default:
                // Because CPU is always in the available list, this chain always has at least CPU,
                // which makes autoChain[0] valid. For example, with available [OpenVINO, CPU], the
                // chain is [OpenVINO, CPU], the mode is OpenVINO and the reason is
                // "auto_picked_best". With [CPU] alone, the reason is "auto_cpu_only".
                var autoChain = BuildChainFromPriority(AutoPriority, available);
                var autoApplied = MapProviderToMode(autoChain[0]);
                var autoFellBackToCpu = autoChain.Count == 1 && string.Equals(autoChain[0], "CPUExecutionProvider", StringComparison.Ordinal);
                return BuildSelection(
                    requested,
                    autoApplied,
                    autoChain,
                    available,
                    fellBackToCpu: autoFellBackToCpu,
                    reason: autoFellBackToCpu ? "auto_cpu_only" : "auto_picked_best");
        }
    }

    /// <summary>
    /// Produces a single line of key=value pairs. The provider lists are comma-joined inside
    /// brackets, and booleans are written as lowercase true or false.
    /// </summary>
    public static string FormatSelectionLog(OcrAccelerationSelection selection)
    {
        if (selection is null)
        {
            throw new ArgumentNullException(nameof(selection));
        }

        return $"[ocr-accel] requested={selection.RequestedMode} " +
               $"applied={selection.AppliedMode} " +
               $"provider={selection.SelectedProvider} " +
               $"available=[{string.Join(",", selection.AvailableProviders)}] " +
               $"fallbackChain=[{string.Join(",", selection.FallbackChain)}] " +
               $"fellBackToCpu={(selection.FellBackToCpu ? "true" : "false")} " +
               $"reason={selection.Reason}";
    }

    /// <summary>
    /// Keeps the order of the priority list, not the order of the available list. Providers that
    /// appear only in the available list are dropped.
    /// </summary>
    private static List<string> BuildChainFromPriority(IReadOnlyList<string> priority, IReadOnlyList<string> available)
    {
        var chain = new List<string>(priority.Count);
        foreach (var provider in priority)
        {
            if (available.Contains(provider, StringComparer.Ordinal))
            {
                chain.Add(provider);
            }
        }
        return chain;
    }

    /// <summary>
    /// The chain must not be empty, because its first entry becomes the selected provider. Every
    /// caller above passes at least one entry.
    /// </summary>
    private static OcrAccelerationSelection BuildSelection(
        OcrAccelerationMode requested,
        OcrAccelerationMode applied,
        IReadOnlyList<string> chain,
        IReadOnlyList<string> available,
        bool fellBackToCpu,
        string reason) =>
        new(
            requested,
            applied,
            chain[0],
            chain,
            available,
            fellBackToCpu,
            reason);

    /// <summary>
    /// Both CUDA and DirectML map to Gpu. Any other name, including CPU, maps to Cpu.
    /// </summary>
    private static OcrAccelerationMode MapProviderToMode(string provider) =>
        provider switch
        {
            "CUDAExecutionProvider" => OcrAccelerationMode.Gpu,
            "DmlExecutionProvider" => OcrAccelerationMode.Gpu,
            "OpenVINOExecutionProvider" => OcrAccelerationMode.OpenVINO,
            _ => OcrAccelerationMode.Cpu,
        };
}
