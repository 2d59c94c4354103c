namespace IssuesPresentation
{
    /// <summary>
    /// Identifies an observable command for the command observer
    /// </summary>
    public enum CommandIds
    {
        Undefined,
        AddComment,
        AddAttachment,
        CaptureAttachment,
        CreateIssue,
        Delete,
        Edit,
        IssuesNextPage,
        IssuesPrevPage,
        LocateInApplication,
        Reload,
        ReloadAttachments,
        Save,
        TransitIssueState
    }
}
