// Stand-in for the CAD host's API (Autodesk.AutoCAD.Runtime and Autodesk.AutoCAD.Internal):
// the members the plug-in calls, with plain state, so that the plug-in compiles and its code can run.
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class CommandClassAttribute : Attribute
    {
        public CommandClassAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }
}

namespace Autodesk.AutoCAD.Internal
{
    public static class Utils
    {
        /// <summary>How often ZoomObjects was called</summary>
        public static int ZoomCount { get; private set; }

        public static void ActivateDocument(IntPtr window)
        {
            var docs = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            docs.CurrentDocument = docs.Cast<Document>().First(d => d.Window.Handle == window);
        }

        public static void ZoomObjects(bool zoomAll) => ZoomCount++;
    }
}
