using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

[assembly: ExtensionApplication(typeof(ODMAManagedArx.DmsExtensionApplication))]
[assembly: CommandClass(typeof(ODMAManagedArx.DmsExtensionApplication))]

namespace ODMAManagedArx
{
    /// <summary>
    /// Started by the host when it loads this assembly: hooks the drawing tabs, the block palette
    /// and the ribbon into the DMS, and offers the DMS on/off command.
    /// </summary>
    public class DmsExtensionApplication : IExtensionApplication
    {
        public void Initialize()
        {
            var documents = CoreApplication.DocumentManager;
            DocumentSwitchHook.ReattachHook();
            documents.DocumentCreated += (sender, e) => { WatchCommands(e.Document); DocumentSwitchHook.ReattachHook(); };
            documents.DocumentActivated += (sender, e) => DocumentSwitchHook.ReattachHook();
            documents.DocumentDestroyed += (sender, e) => DocumentSwitchHook.ReattachHook();
            foreach (Document document in documents)
                WatchCommands(document);

            BlocksPalette.Instance.OverloadRibbonCommands();
        }

        public void Terminate()
        {
        }

        private static void WatchCommands(Document document)
        {
            document.CommandWillStart += (sender, e) =>
            {
                if (e.GlobalCommandName == "INSERT" || e.GlobalCommandName == "BLOCKSPALETTE")
                    BlocksPalette.Instance.IntegratePalette();
            };
        }

        [CommandMethod("DMSONOFF")]
        public void DmsOnOff()
        {
            DmsOnOffCommandHandler.Instance.DmsEnabled = !DmsOnOffCommandHandler.Instance.DmsEnabled;
            odmaClient.writeLogMessage(odmaClient.LOGGER_SEVERITY.LOG_INFO, "DMS integration " + (DmsOnOffCommandHandler.Instance.DmsEnabled ? "on" : "off"));
        }
    }
}
