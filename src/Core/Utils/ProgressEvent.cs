/*
 * Carries a progress report as event arguments. ProgressEvent holds a message, counters, a factor,
 * a controller reference and a UTC timestamp, plus an optional list of DepthData entries for
 * nesting levels. Every value is set once by a constructor and is read-only from outside. ToString
 * prints the event on one line, then one indented line per depth entry.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Quarelix.Core.Utils
{
    public class ProgressEvent : EventArgs
    {
        public string Message { get; private set; }
        public ProgressEventType EventType { get; private set; }
        public int Depth { get; private set; }
        public long ProgressValue { get; private set; }
        public long MaxValue { get; private set; }
        public IThreadController ThreadController { get; private set; }
        public double ProgressFactor { get; private set; }
        public IList<DepthData> DepthData { get; private set; }
        public DateTime EventTimeUtc { get; private set; }
        
        
        public ProgressEvent(IThreadController tcon,
		                    string message, 
		                    ProgressEventType eventType,
		                    int depth,
		                    long progressValue, 
		                    long maxValue, 
		                    double progressFactor,
		                    IList<DepthData> depthData,
		                    DateTime nowUtc)
		{
			this.ThreadController = tcon;
            this.Message = message;
            this.EventType = eventType;
            this.Depth = depth;
			this.ProgressValue = progressValue;
			this.MaxValue = maxValue;
			this.ProgressFactor = progressFactor;
            this.DepthData = depthData;
            // The time comes from the caller, not the clock, so all values of one event stay fixed
            // at construction.
            this.EventTimeUtc = nowUtc;
		}

        public override string ToString()
        {
            // Numbers use current-culture formatting, e.g. "Copy 3/10 EventType:Step
            // ProgressFactor:0.3".
            string result = this.Message +
                " " + ProgressValue + "/" + MaxValue +
                " EventType:" + this.EventType +
                " ProgressFactor:" + this.ProgressFactor;
            // A null or empty list leaves only the one-line summary.
            if (DepthData != null && DepthData.Count > 0) 
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(result);
                for (int i = 0; i < DepthData.Count; i++)
                {
                    DepthData dd = DepthData[i];
                    // Entries after the first null are dropped, so that slot is treated as the end
                    // of the list.
                    if (dd == null)
                        break;
                    sb.AppendLine();
                    sb.Append("  Depth:").Append(dd.ToString());
                }
                result = sb.ToString();
            }
            return result;
        }
	}

    public class DepthData
    {
        public int Depth { get; private set; }
        public double Value100 { get; private set; }
        public double ElapsedSeconds { get; private set; }
        public double RemainingSeconds { get; private set; }
        public string Message { get; private set; }
		
		public DepthData(int depth, double value100, string message, double elapsedSeconds, double remainingSeconds)
		{
            this.Depth = depth;
            this.Value100 = value100;
            this.ElapsedSeconds = elapsedSeconds;
            this.RemainingSeconds = remainingSeconds;
            this.Message = message;
		}

        public override string ToString()
        {
            // The "f1" format rounds to one decimal, e.g. depth 1, Value100 42.87 and message
            // "scan" give "1 42.9% scan". Elapsed and remaining seconds are not printed.
            return Depth + " " + this.Value100.ToString("f1") + "% " + Message;
        }
	}
}
