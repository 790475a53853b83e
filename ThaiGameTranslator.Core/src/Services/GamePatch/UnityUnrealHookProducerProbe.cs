/*
 * Checks the files on disk to decide whether the Unity or Unreal text-hook producer is installed
 * in a game folder. IsInstalledFor picks a check from the framework name. The Unity check needs a
 * BepInEx loader plus the producer under its plugins folder. The Unreal check needs a native x64
 * copy of the producer plus one of several proxy loader DLLs. Missing or unreadable paths yield
 * false rather than an exception.
 */
using System;
using System.IO;
using System.Linq;

namespace ThaiGameTranslator.Core.Services.GamePatch;

public static class UnityUnrealHookProducerProbe
{
    public const string UnityProducerDllName = "TgtUnityTextHook.dll";
    public const string UnrealProducerDllName = "TgtUnrealTextHook.dll";

    /// <summary>
    /// Any one of these names at any depth under the game folder counts as the loader; the names
    /// are tried in order and the search stops at the first hit.
    /// </summary>
    private static readonly string[] UnrealLoaderNames =
    {
        "dinput8.dll",
        "xinput1_3.dll",
        "xinput1_4.dll",
        "version.dll",
        "winmm.dll",
        "d3d11.dll",
        "dwmapi.dll",
        "UE4SS.dll",
    };

    public static bool IsInstalledFor(string? framework, string? gameFolder)
    {
        // Null and surrounding spaces are tolerated, and names compare case-insensitively; any
        // framework other than the five listed yields false.
        var fw = (framework ?? string.Empty).Trim();
        if (fw.Equals("Unity", StringComparison.OrdinalIgnoreCase) ||
            fw.Equals("UnityTextAsset", StringComparison.OrdinalIgnoreCase))
        {
            return IsUnityProducerInstalled(gameFolder);
        }
        if (fw.Equals("Unreal", StringComparison.OrdinalIgnoreCase) ||
            fw.Equals("UnrealPak", StringComparison.OrdinalIgnoreCase) ||
            fw.Equals("Unreal Pak", StringComparison.OrdinalIgnoreCase))
        {
            return IsUnrealProducerInstalled(gameFolder);
        }
        return false;
    }

    public static bool IsUnityProducerInstalled(string? gameFolder)
    {
        if (string.IsNullOrWhiteSpace(gameFolder)) return false;
        try
        {
            if (!Directory.Exists(gameFolder)) return false;

            // BepInEx present?
            var hasLoader = File.Exists(Path.Combine(gameFolder, "winhttp.dll")) ||
                            Directory.Exists(Path.Combine(gameFolder, "BepInEx", "core"));
            // Either a winhttp.dll at the game root or a BepInEx/core folder counts as the loader;
            // without either, the plugin is not reported as installed.
            if (!hasLoader) return false;

            // Recursive — some BepInEx installs nest plugins under subfolders.
            var pluginsDir = Path.Combine(gameFolder, "BepInEx", "plugins");
            if (!Directory.Exists(pluginsDir)) return false;
            // Any file with the producer name at any depth is enough; unlike the Unreal check, its
            // contents are not inspected.
            return Directory.EnumerateFiles(pluginsDir, UnityProducerDllName, SearchOption.AllDirectories).Any();
        }
        catch { return false; }
    }

    public static bool IsUnrealProducerInstalled(string? gameFolder)
    {
        if (string.IsNullOrWhiteSpace(gameFolder)) return false;
        try
        {
            if (!Directory.Exists(gameFolder)) return false;

            // Takes the first match anywhere under the folder that is a native x64 PE, not a
            // managed/legacy producer copy; other copies are skipped.
            var producer = Directory.EnumerateFiles(gameFolder, UnrealProducerDllName, SearchOption.AllDirectories)
                                    .FirstOrDefault(IsNativeX64Dll);
            if (producer is null) return false;

            // The native DLL alone cannot inject itself — a loader DLL must also be
            // present somewhere in the game folder.
            return HasUnrealInjectionLoader(gameFolder);
        }
        catch { return false; }
    }

    private static bool HasUnrealInjectionLoader(string gameFolder)
    {
        try
        {
            foreach (var name in UnrealLoaderNames)
                if (Directory.EnumerateFiles(gameFolder, name, SearchOption.AllDirectories).Any())
                    return true;
            return false;
        }
        catch { return false; }
    }

    public static bool IsNativeX64Dll(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var br = new BinaryReader(fs);
            // Files under 512 bytes are rejected before parsing; 0x5A4D is the DOS MZ signature
            // read little-endian.
            if (fs.Length < 512) return false;
            if (br.ReadUInt16() != 0x5A4D) return false;
            fs.Position = 0x3C;
            var e_lfanew = br.ReadInt32();
            // Requiring 256 bytes past e_lfanew covers every read below, the last of which ends
            // 252 bytes past it.
            if (e_lfanew <= 0 || e_lfanew + 256 > fs.Length) return false;
            fs.Position = e_lfanew;
            if (br.ReadUInt32() != 0x00004550) return false; // "PE\0\0"
            if (br.ReadUInt16() != 0x8664)     return false; // AMD64
            // 24 skips the 4-byte PE signature and the 20-byte COFF header to reach the optional
            // header magic, where 0x20B marks a 64-bit header.
            fs.Position = e_lfanew + 24;
            if (br.ReadUInt16() != 0x20B)      return false; // PE32+
            // Optional header: CLI header data directory (index 14) at 112 + 14*8 = 224.
            fs.Position = e_lfanew + 24 + 112 + 112;
            // A zero CLI header RVA means the image has no .NET runtime header, so it counts as
            // native. For example, with e_lfanew 0x80 the magic is read at 0x98 and this value at
            // 0x178.
            return br.ReadUInt32() == 0;
        }
        catch { return false; }
    }

    // Legacy alias kept for any external caller.
    public static bool IsInstalled(string? gameFolder) => IsUnityProducerInstalled(gameFolder);
}
