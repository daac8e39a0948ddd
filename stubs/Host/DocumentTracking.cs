// Stand-in for the host program's document tracking: the focused window it describes, the
// document a retriever reports, and the base class of the retrievers.
namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    /// <summary>The focused window, as the host describes it to the retrievers.</summary>
    public class ApplicationInfo
    {
        public int? ProcessId { get; set; }

        /// <summary>Process name without extension.</summary>
        public string ProcessName { get; set; }

        public string WindowTitle { get; set; }

        public IntPtr WindowHandle { get; set; }

        public int? ProductMajorPart { get; set; }
    }

    public class DocumentInfo
    {
        public string DocumentGroupName { get; set; }

        public string DocumentName { get; set; }

        public string DocumentType { get; set; }
    }

    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    /// <summary>How long the host may reuse a retriever's answer.</summary>
    public enum DocumentCacheOption
    {
        Current,
        PerProcess,
        Sticky,
        AlwaysRetrieve,
        SaveInCache,
        SessionLocal
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        /// <summary>Retrievers are asked in ascending order.</summary>
        public int CallOrder { get; set; }

        public DocumentCacheOption DocumentCacheOption { get; set; }
    }

    /// <summary>A document kept for the window and process it was found for.</summary>
    public class DocumentCache
    {
        private readonly ApplicationInfo _applicationInfo;
        private readonly DocumentCacheOption _cacheOption;
        private readonly DateTime _createdUtc = DateTime.UtcNow;

        /// <summary>How long an entry that is not sticky stays up to date.</summary>
        private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(1);

        public DocumentCache(ApplicationInfo applicationInfo, DocumentInfo documentInfo, DocumentCacheOption cacheOption)
        {
            _applicationInfo = applicationInfo;
            _cacheOption = cacheOption;
            Document = documentInfo;
        }

        public DocumentInfo Document { get; }

        public bool IsUpToDate() => _cacheOption switch
        {
            DocumentCacheOption.AlwaysRetrieve => false,
            DocumentCacheOption.Sticky => true,
            _ => DateTime.UtcNow - _createdUtc < MaxAge
        };

        /// <summary>The same process and window title.</summary>
        public bool IsMatch(ApplicationInfo applicationInfo) =>
            applicationInfo.ProcessId == _applicationInfo.ProcessId
            && string.Equals(applicationInfo.ProcessName, _applicationInfo.ProcessName, StringComparison.OrdinalIgnoreCase)
            && applicationInfo.WindowTitle == _applicationInfo.WindowTitle;
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

    /// <summary>Asks for the document only when the window belongs to the retriever's process.</summary>
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo GetDocument(ApplicationInfo application) =>
            CheckForProcess(application) ? GetDocumentInfo(application) : null;

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo GetDocumentInfo(ApplicationInfo application);
    }
}
