namespace ThaiGameTranslator.Core.Services.Video;

/// <summary>Output framing — what the exported file's canvas looks like.</summary>
public enum VideoAspect
{
    Source = 0,     // keep the source's own size (may be landscape/portrait)
    Vertical9x16 = 1,    // 1080x1920 — TikTok/Reels/Shorts
    Portrait4x5 = 2,     // 1080x1350 — feed post
    Square1x1 = 3,     // 1080x1080
    Wide16x9 = 4     // 1920x1080
}

/// <summary>How the vertical space the source doesn't fill is treated.</summary>
public enum VideoBackgroundMode
{
    Keep = 0,     // fit the source inside the canvas, letterbox in the banner colour (classic meme)
    Black = 1,
    White = 2,
    Blur = 3      // fit inside, with a blurred copy of the source filling the rest
}

/// <summary>
/// Values are not in resolution order: Sd480 is 4 and Qhd1440 is 5. Do not compare or sort them
/// numerically to rank quality.
/// </summary>
public enum ExportQuality
{
    Source = 0,   // keep the source's size — no rescale (still re-encoded to H.264)
    Hd720 = 1,
    FullHd1080 = 2,
    Uhd4K = 3,
    Sd480 = 4,    // useful for shrinking a large clip to share fast
    Qhd1440 = 5
}

/// <summary>TikTok/KineMaster-style in-video captions.</summary>
public enum SubtitleVerticalPosition
{
    Bottom = 0,
    Middle = 1,
    Top = 2
}

public enum SubtitleAlignment
{
    Left = 0,
    Center = 1,
    Right = 2
}

/// <summary>How the active caption reveals itself. Every mode here is Thai-safe —
/// animation operates on the whole Thai cluster (or a space-separated word), never
/// on a lone vowel/tone-mark glyph.</summary>
public enum SubtitleAnimation
{
    None = 0,
    KaraokeSweep = 1,   // hard karaoke wipe: the whole line snaps light as the voice reaches it
    FadeIn = 2,         // fade in
    SlideUp = 3,        // float up into place while fading in
    Typewriter = 4,     // Thai-cluster-aware reveal
    WordPop = 5,        // each space-separated word fades in at its own time
    BounceDown = 6,     // fade in while sliding DOWN into place
    WordHighlight = 7,  // the line stays readable, a glowing pill glides word to word as the voice moves
    SpringPop = 8,      // plops in from slightly oversized and settles, fading up
    Glow = 9            // heavier contrast outline that builds in, then a soft doubled outline swells on top
}

public enum AnimationSpeed
{
    Slow = 0,
    Normal = 1,
    Fast = 2
}

/// <summary>
/// Sidecar avoids re-encoding the picture but may not show everywhere. Burn always shows because it
/// is part of the frame.
/// </summary>
public enum SubtitleDelivery
{
    Burn = 0,        // burned into the frame as a filter — always renders everywhere
    Sidecar = 1      // emitted as a .srt muxed as a soft track: the original picture is never re-encoded,
                     // may not render in every web/mobile video surface
}
