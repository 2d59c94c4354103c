/*
 * Declares contracts for command start and end notifications, for switching DMS integration on or
 * off with a change event, and for updating xref paths and drawing titleblocks. It also defines
 * enums for titleblock update targets and publish output formats.
 */
using System;

namespace ODMAManagedArx
{
    public interface ICommandHandlerProvider
    {
        void WillStart(string command);

        void Ended(string command);
    }

    public interface IDmsOnOffProvider
    {
        event EventHandler DmsStateChanged;

        bool DmsEnabled { get; set; }

        bool CanChangeState { get; }

        bool GlobalDmsEnabled { get; }

        bool TemporaryDisabled { get; }
    }

    public interface IXrefPathUpdater
    {
        void UpdateXrefPaths(string path, bool readOnly);
    }

    public interface IDWGTitleblockUpdater
    {
        bool UpdateTitleblocks(string path, string odmaid, TBUpdateType updateType);
    }

    /// <summary>
    /// The values are the distinct bits 0x01 and 0x02, so the two targets never share a value.
    /// </summary>
    public enum TBUpdateType
    {
        UpdateDrawing = 0x01,
        UpdateDMS = 0x02,
    }

    public enum PublishFormat
    {
        DWF = 0,
        PDF = 1,
        DWFx = 2
    }
}
