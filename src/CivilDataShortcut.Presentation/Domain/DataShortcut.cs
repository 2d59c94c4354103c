namespace CivilDataShortcut.Domain.DataShortcut.FileOps
{
    /// <summary>
    /// The kind of object a data shortcut points to
    /// </summary>
    public enum DataShortcutType
    {
        Surface,
        Alignment,
        Profile,
        PipeNetwork,
        PressureNetwork,
        Corridor,
        SampleLineGroup,
        ViewFrameGroup
    }

    /// <summary>
    /// A data shortcut: a named object of a source drawing
    /// </summary>
    public class DataShortcut
    {
        public string Name { get; set; }

        public DataShortcutType Type { get; set; }

        /// <summary>The source drawing</summary>
        public string Filename { get; set; }
    }

    /// <summary>
    /// The data-shortcut project the shortcuts belong to
    /// </summary>
    public class DataShortcutProject
    {
        /// <summary>The project's working folder</summary>
        public string Folder { get; set; }
    }
}
