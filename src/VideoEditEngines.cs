namespace ScreenSnipNext;

/// <summary>
/// Describes a video edit request.
/// </summary>
internal sealed record VideoEditRequest(
    string InputPath,
    string OutputPath,
    TimeSpan TrimStart,
    TimeSpan TrimEnd,
    int CropLeft,
    int CropTop,
    int CropRight,
    int CropBottom,
    double Scale,
    IReadOnlyList<VideoSubtitle> Subtitles);

/// <summary>
/// Describes a video-edit output.
/// </summary>
internal sealed record VideoEditResult(
    string OutputPath,
    TimeSpan SourceDuration,
    TimeSpan TrimmedDuration,
    uint OutputWidth,
    uint OutputHeight);

/// <summary>
/// Describes probed video information.
/// </summary>
internal sealed record VideoInfo(
    string InputPath,
    TimeSpan Duration,
    uint Width,
    uint Height);
