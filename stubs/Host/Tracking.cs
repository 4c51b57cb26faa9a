// Stand-in for the host application's document-tracking SDK: the plug-in entry point, the
// document retriever contract and the COM helpers the trackers call.
using System.Dynamic;
using System.Reflection;
using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    /// <summary>Run by the host on its one container before any plug-in class is created.</summary>
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public enum DocumentCacheOption
    {
        CacheAll,
        ProcessBased,
        SameDocumentGroup,
        ApplicationLevel,
        DoNoCache
    }

    /// <summary>Tells the host how to cache a retriever's answers and in which order to ask it.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }

        /// <summary>Retrievers are asked from the lowest call order up.</summary>
        public int CallOrder { get; set; }
    }

    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        public string WindowTitle { get; set; }
        public int? ProcessId { get; set; }
        public IntPtr WindowHandle { get; set; }
    }

    public class DocumentInfo
    {
        public string DocumentGroupName { get; set; }
        public string DocumentName { get; set; }
        public string DocumentType { get; set; }
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    /// <summary>Asks the application's lookup only for the processes the retriever handles.</summary>
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            return CheckForProcess(application) ? GetDocumentInfo(application) : null;
        }

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo GetDocumentInfo(ApplicationInfo application);
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        [DllImport("ole32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void CLSIDFromProgID(string progId, out Guid clsid);

        [DllImport("oleaut32.dll", PreserveSig = false)]
        private static extern void GetActiveObject(ref Guid clsid, IntPtr reserved, [MarshalAs(UnmanagedType.IUnknown)] out object instance);

        /// <summary>The running instance registered under the ProgID; throws a COMException when none runs.</summary>
        public static object GetActiveObject(string progId)
        {
            CLSIDFromProgID(progId, out var clsid);
            GetActiveObject(ref clsid, IntPtr.Zero, out var instance);
            return instance;
        }
    }

    /// <summary>Late-bound property reads over a COM object through IDispatch reflection.</summary>
    public class ReflectionDynamicWrapper : DynamicObject
    {
        private readonly object _target;

        public ReflectionDynamicWrapper(object target) => _target = target;

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            // A member of a wrapped null is null.
            var value = _target?.GetType().InvokeMember(binder.Name, BindingFlags.GetProperty, null, _target, null);
            // Strings and numbers come back as they are; objects, and null, stay wrapped for the next read.
            result = _target == null || value is string || value?.GetType().IsPrimitive == true ? value : new ReflectionDynamicWrapper(value);
            return true;
        }

        public dynamic GetDynamicObject() => this;
    }

    public static class ReflectionDynamicWrapperExtension
    {
        public static dynamic ToDynamicWrapper(object target) => target as ReflectionDynamicWrapper ?? new ReflectionDynamicWrapper(target);

        public static dynamic GetDynamicObject(this object target) => ToDynamicWrapper(target);
    }
}
