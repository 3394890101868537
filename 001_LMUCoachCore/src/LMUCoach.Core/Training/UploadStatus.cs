namespace LMUCoach.Core.Training;

/// <summary>Upload state of a training; stored as int.</summary>
public enum UploadStatus
{
    /// <summary>
    /// Stored as int, so reordering or inserting members would change the meaning of saved rows.
    /// </summary>
    None,
    Local,
    LocalOnly,
    Uploading,
    Failed
}
