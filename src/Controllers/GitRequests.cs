/*
 * Request bodies that the git endpoints bind from JSON. Non-nullable strings default to empty, so
 * an omitted field arrives as an empty string, which the actions' blank checks reject. Nullable
 * fields are replaced by the actions' own defaults, such as origin for Remote.
 */
using Code.Services;
using Microsoft.AspNetCore.Mvc;

namespace Code.Controllers;

public class StageFileRequest
{
    public string Path { get; set; } = string.Empty;
}

public class UndoFileRequest
{
    public string Path { get; set; } = string.Empty;
    public bool IsUntracked { get; set; }
}

public class CommitRequest
{
    public string Message { get; set; } = string.Empty;
    public string TabId { get; set; } = string.Empty;
    /// <summary>
    /// A value of zero or less ties the commit to no chat and skips the chat counter.
    /// </summary>
    public int ChatId { get; set; }
}

public class PullRequest
{
    public string? Remote { get; set; }
    public string? Branch { get; set; }
}

public class PushRequest
{
    public string? Remote { get; set; }
    public string? Branch { get; set; }
}

public class CheckoutRequest
{
    public string Target { get; set; } = "";
}

public class ResetRequest
{
    public string CommitHash { get; set; } = "";
    public bool Hard { get; set; }
}

public class PreloadDiffsRequest
{
    public List<PreloadFileInfo> Files { get; set; } = new List<PreloadFileInfo>();
}

public class PreloadFileInfo
{
    public string Path { get; set; } = "";
    public bool IsUntracked { get; set; }
}

public class StashRequest
{
    public string? Message { get; set; }
}

public class BranchNameRequest
{
    public string Name { get; set; } = "";
    /// <summary>
    /// In the shown actions, only delete-branch reads this flag.
    /// </summary>
    public bool Force { get; set; }
}

public class StashPullRebaseRequest
{
    public bool PopStash { get; set; }
    public string? Message { get; set; }
}
