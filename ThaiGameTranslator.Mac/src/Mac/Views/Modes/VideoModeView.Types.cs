/*
 * Nested private types for the video mode view: a snapshot of a track with its cues, the editor's
 * panel layout state, per-platform layout guides and a subtitle style preset.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using ThaiGameTranslator.Core.Services.Video;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class VideoModeView : UserControl, IModeView, IModeRunState, IDisposable
{
    /// <summary>
    /// Record equality compares the cue list by reference, not by its contents.
    /// </summary>
    private sealed record CueSnapshot(SubtitleTrack Track, List<SubtitleCue> Cues, long BilledSeq);

    private sealed class EditorLayoutState
    {
        public bool LeftCollapsed { get; set; }
        public bool InspectorCollapsed { get; set; }
        public bool BottomCollapsed { get; set; }
        /// <summary>
        /// Default sizes are left 260, right 300 and bottom 200, and every panel starts expanded.
        /// </summary>
        public double LeftWidth { get; set; } = 260d;
        public double RightWidth { get; set; } = 300d;
        public double BottomHeight { get; set; } = 200d;
    }

    private sealed record PlatformGuide(string Id, string Name, VideoAspect Aspect, double RightRail, double BottomUi, double TopUi, string ExportNote);

    private sealed class UserPresetFile
    {
        /// <summary>
        /// These members start as empty strings and a new style rather than null.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public SubtitleStyle Style { get; set; } = new SubtitleStyle();
    }
}
