using System;

namespace Quarelix.Core.Utils
{
    /// <summary>
    /// Names the help page (for instance "Options.html") of a control; ControlHelpEx walks up the
    /// parents to the first one that has it.
    /// </summary>
    public interface IHelpURL
    {
        string HelpURL { get; }
    }

    /// <summary>
    /// Names the .chm file that F1 help opens; ControlHelpEx looks for it along the owner chain.
    /// </summary>
    public interface IHelpFile
    {
        string HelpFile { get; }
    }

    /// <summary>
    /// Cooperative progress, suspend and stop control handed to worker threads.
    /// </summary>
    public interface IThreadController
    {
        bool IsStopRequested { get; }
        void SetProgress(string message, long value, long maxValue);
        void RequestStop(string message);
        void CheckSuspended();
    }

    /// <summary>
    /// The kind of a ProgressEvent: one value for each ThreadController event.
    /// </summary>
    public enum ProgressEventType
    {
        ProgressChanged,
        ProgressFactorSet,
        ThreadFinished,
        SuspendRequested,
        StopRequested,
        ResumeRequested,
        DepthPushed,
        DepthPopped
    }

    /// <summary>
    /// Whether ExceptionEx.GetAllMessages appends stack traces: never, always, or only for
    /// exceptions that are not known ones.
    /// </summary>
    public enum AppendStackTrace
    {
        No,
        Yes,
        YesIfUnknown
    }
}
