/*
 * Points the drawing tabs' open-location and copy-path actions at the document-management location
 * of each drawing. `ReattachHook` walks the ribbon's document switch tabs. For each drawing entry
 * it sets the tooltip to the DMS location when there is one. It also swaps two commands for
 * `OverloadCommandBase` subclasses. Each replacement keeps the command it displaced and falls back
 * to it when no DMS location is found or the action fails.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Ribbon;

using ODMAManagedArx.MgdUtils;

using Autodesk.Windows;

using System.Reflection;

namespace ODMAManagedArx
{
    using Autodesk.AutoCAD.UserControls;

    public class DocumentSwitchHook
    {
        /// <summary>
        /// Replaces the command named `memberName` on `obj` by writing the private field "m" plus
        /// that name, declared on `obj`'s base type.
        /// </summary>
        internal static void AttachCommand(object obj, string memberName, OverloadCommandBase cmd)
        {
            // get original command first so it will be saved by OverloadCommandBase
            ICommand originalCommand = Reflection.GetProperty(obj, memberName) as ICommand;
            // If an overload is already installed, its wrapped command is kept instead, so
            // repeated reattachment never chains overloads.
            if (originalCommand != null
                && originalCommand is OverloadCommandBase)
                originalCommand = (originalCommand as OverloadCommandBase).OriginalCommand;

            cmd.OriginalCommand = originalCommand;

            // now update the original command
            FieldInfo finfo = obj.GetType().BaseType.GetField("m" + memberName, BindingFlags.NonPublic | BindingFlags.Instance);
            finfo.SetValue(obj, cmd);
        }

        /// <summary>
        /// Can run again for newly opened drawings: entries are matched by runtime type name, and
        /// non-drawing items are skipped.
        /// </summary>
        public static void ReattachHook()
        {
            if (null == RibbonServices.RibbonPaletteSet)
                return;

            var documentSwitch = RibbonServices.RibbonPaletteSet.DocumentSwitchControl;

            if (documentSwitch == null)
                return;

            var drawingTabs = Reflection.GetField(documentSwitch, "tabDrawings") as TabControl;

            if (drawingTabs == null)
                return;

            foreach (var drawingData in drawingTabs.Items)
            {
                if (drawingData.GetType().ToString() == "Autodesk.AutoCAD.ViewModel.DocumentSwitch.DrawingWindowData")
                {
                    var doc = Reflection.GetProperty(drawingData, "Doc") as Document;

                    if (doc != null
                        && doc.IsNamedDrawing)
                    {
                        // Only named drawings get a DMS tooltip, and only when the location is
                        // non-empty; the commands are replaced regardless.
                        var location = SheetSetProcessor.GetFileDMSLocation(doc.Database.Filename);
                        if (!string.IsNullOrEmpty(location))
                            Reflection.SetProperty(drawingData, "Tooltip", location);
                    }
                    AttachCommand(drawingData, "OpenFileLocationCommand", new OpenFileLocationCommand() { DrawingWindowData = drawingData });
                    AttachCommand(drawingData, "CopyFullFilePathCommand", new CopyFullPathCommand() { DrawingWindowData = drawingData });
                }
            }
        }
    }

    /// <summary>
    /// Wraps another command. It can execute when there is no wrapped command or the wrapped one
    /// can. Its default `Execute` forwards to the wrapped command if any.
    /// </summary>
    public class OverloadCommandBase : ICommand
    {
        public ICommand OriginalCommand
        {
            get;
            set;
        }
        public object DrawingWindowData
        {
            get;
            set;
        }
        /// <summary>
        /// Read from the tab entry's `Doc` property on every access; null without an entry.
        /// </summary>
        public Document Document
        {
            get
            {
                if (DrawingWindowData != null)
                    return Reflection.GetProperty(DrawingWindowData, "Doc") as Document;
                return null;
            }
        }

        public bool CanExecute(object parameter)
        {
            return OriginalCommand == null || OriginalCommand.CanExecute(parameter);
        }

        public event EventHandler CanExecuteChanged;

        public virtual void Execute(object parameter)
        {
            if (OriginalCommand != null)
                OriginalCommand.Execute(parameter);
        }

    }
    public class OpenFileLocationCommand : OverloadCommandBase
    {
        public override void Execute(object parameter)
        {
            if (null != Document
                && null != Document.Database)
            {
                var location = SheetSetProcessor.GetFileDMSLocation(Document.Database.Filename);

                if (!string.IsNullOrEmpty(location))
                {
                    // Opens the DMS location and returns. An empty location or a missing document
                    // falls back to the original command.
                    System.Diagnostics.Process.Start(location);
                    return;
                }
            }
            base.Execute(parameter);
        }
    }

    public class CopyFullPathCommand : OverloadCommandBase
    {
        public override void Execute(object parameter)
        {
            if (null != Document
                && null != Document.Database)
            {
                var location = SheetSetProcessor.GetFileDMSLocation(Document.Database.Filename);
                // A clipboard failure is swallowed and handled like an empty location, so the
                // original copy command runs instead.
                try
                {
                    if (!string.IsNullOrEmpty(location))
                    {
                        System.Windows.Clipboard.SetText(location);
                        return;
                    }
                }
                catch (Exception)
                { }
            }
            base.Execute(parameter);
        }
    }
}
