using System.Text.Json;

namespace ThaiGameTranslator.Core.Services.Video;

/// <summary>
/// Paths to the ffmpeg/ffprobe binaries used at runtime; the Core service only consumes them.
/// </summary>
public sealed record FfmpegPaths(string Ffmpeg, string Ffprobe);
