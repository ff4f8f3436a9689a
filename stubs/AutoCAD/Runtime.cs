// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Runtime): not the real library, only what the plug-in calls.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public CommandMethodAttribute(string globalName, CommandFlags flags) : this(globalName) { Flags = flags; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public enum ErrorStatus { OK = 0, NotApplicable, InvalidInput, WasErased, NotOpenForRead, NotOpenForWrite, NullObjectId, InvalidKey, KeyNotFound, DuplicateKey, NotImplementedYet, DegenerateGeometry }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }

    public class RXClass
    {
        internal RXClass(Type type) { Type = type; }
        internal Type Type { get; }
        public string Name => "AcDb" + Type.Name;
        public bool IsDerivedFrom(RXClass other) => other != null && other.Type.IsAssignableFrom(Type);
    }

    public abstract class DisposableWrapper : IDisposable
    {
        public bool IsDisposed { get; private set; }
        public void Dispose() { if (!IsDisposed) { IsDisposed = true; DeleteUnmanagedObject(); } }
        /// <summary>
        /// Empty here, so disposing frees nothing; in AutoCAD, wrappers delete their native object
        /// here.
        /// </summary>
        protected virtual void DeleteUnmanagedObject() { }
    }

    public abstract class RXObject : DisposableWrapper
    {
        public static RXClass GetClass(Type type) => new RXClass(type);
    }
}
