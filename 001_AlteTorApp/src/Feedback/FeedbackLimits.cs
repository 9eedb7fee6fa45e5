namespace AlteTor.App.Feedback;

/// <summary>The form's own bounds, and the store's disk ceilings.</summary>
public static class FeedbackLimits
{
    public const int SummaryMax = 120;
    public const int DescriptionMax = 5000;
    public const int CommentMax = 5000;
    public const int ImagesMax = 3;

    /// <summary>Per image.</summary>
    public const int ImageMaxBytes = 5 * 1024 * 1024;

    /// <summary>Four 3840×2160 screens' worth of pixels.</summary>
    public const long ImageMaxPixels = 8_294_400L * 4;

    /// <summary>
    /// The whole payload gets 1,048,576 bytes, a fifth of a single image's 5,242,880-byte ceiling.
    /// </summary>
    public const int PayloadMaxBytes = 1024 * 1024;
    /// <summary>
    /// A log is capped at 500 lines of up to 2,000 characters, at most 1,000,000 characters.
    /// </summary>
    public const int LogLinesMax = 500;
    public const int LogLineMaxLength = 2_000;
    public const int RecentErrorsMax = 50;
    public const int RecentErrorMaxLength = 4_000;
}
