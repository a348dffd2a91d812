using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Quarelix.Core.Utils
{
    public static class ExceptionEx
    {
        /// <summary>
        /// An expected failure whose message speaks for itself: bad input, a file problem or a
        /// refused access.
        /// </summary>
        public static bool IsKnownException(Exception ex)
        {
            return ex is ArgumentException || ex is IOException || ex is UnauthorizedAccessException;
        }

        /// <summary>
        /// The messages of the exception and, with includeInner, of its inner exceptions, one a
        /// line; typeNames puts each exception's type before its message. Stack traces follow as
        /// appendStackTrace says, with the calling thread's trace from startFrameIndex on.
        /// </summary>
        public static string GetAllMessages(Exception ex, bool typeNames, AppendStackTrace appendStackTrace, bool includeInner, StackTrace callingThreadStackTrace, int startFrameIndex)
        {
            StringBuilder b = new StringBuilder();
            for (Exception e = ex; e != null; e = includeInner ? e.InnerException : null)
            {
                if (b.Length > 0) b.AppendLine();
                if (typeNames) b.Append(e.GetType().Name).Append(": ");
                b.Append(e.Message);
            }

            bool trace = appendStackTrace == AppendStackTrace.Yes || (appendStackTrace == AppendStackTrace.YesIfUnknown && !IsKnownException(ex));
            if (trace && ex != null)
            {
                b.AppendLine().AppendLine().Append(ex.StackTrace);
                if (callingThreadStackTrace != null)
                {
                    b.AppendLine();
                    for (int i = Math.Max(0, startFrameIndex); i < callingThreadStackTrace.FrameCount; i++)
                        b.AppendLine().Append("   at ").Append(callingThreadStackTrace.GetFrame(i).GetMethod());
                }
            }
            return b.ToString();
        }
    }
}
