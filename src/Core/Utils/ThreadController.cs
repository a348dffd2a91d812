/*
 * Tracks progress and pause or stop requests for a worker thread and raises events for any
 * listeners. Progress is kept as a stack of depth levels. A pushed depth can carry a factor that
 * says how much of its parent's range it fills, so SetProgress on the innermost depth rolls a
 * scaled percentage up into its ancestors. One lock object guards the stack and is also the
 * monitor the worker waits on in CheckSuspended, which RequestResume and RequestStop pulse. The
 * worker is expected to call CheckSuspended from time to time and to pair each PushDepth with a
 * PopDepth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Quarelix.Core.Utils
{
    public class ThreadController : IThreadController
    {
        /// <summary>
        /// Serves both as the lock for the depth stack and progress fields and as the monitor that
        /// CheckSuspended waits on.
        /// </summary>
        private object dummy = new object();

        /// <summary>
        /// Set by RequestSuspend, and cleared by RequestResume and RequestStop; the worker acts on
        /// it only when it calls CheckSuspended.
        /// </summary>
        private bool _isSuspendRequested = false;

        private bool _isStopRequested = false;

        private string lastMessage = "";
        private long lastProgressValue = 0;
        private long lastMaxValue = 0;
        private int lastDepth = 0;
        /// <summary>
        /// Time of the last published ProgressChanged, used to hold routine updates to at most one
        /// per EventIntervalSeconds.
        /// </summary>
        private DateTime lastProgressEvent = DateTime.UtcNow;
        /// <summary>
        /// Index 0 is always the root depth d0, which Reset recreates, so Depth is Count minus one.
        /// </summary>
        private List<DepthDataInternal> depthStack = new List<DepthDataInternal>();
        private DepthDataInternal d0 = null;

        /// <summary>
        /// Nesting counter: while it is above zero, PushDepth, PopDepth, SetProgress and ThreadDone
        /// do nothing.
        /// </summary>
        private int suspendSetProgressCount = 0;

        /// <summary>
        /// Minimum seconds between routine progress events; null turns throttling off, so every
        /// SetProgress call publishes.
        /// </summary>
        public double? EventIntervalSeconds { get; set; }

        public ThreadController() {
            EventIntervalSeconds = 1.0;
            Reset();
        }

        public void Reset() {
            _isSuspendRequested = false;
            _isStopRequested = false;
            lastMessage = "";
            lastProgressValue = 0;
            lastMaxValue = 0;
            lastDepth = 0;
            suspendSetProgressCount = 0;
            IsThreadDone = false;

            lock (dummy) {
                depthStack.Clear();
                // The root has no parent factor, so the roll-up loop in SetProgress always stops
                // at it.
                d0 = new DepthDataInternal(0, null);
                depthStack.Add(d0);
            } 
        } 

        public bool IsStopRequested {
            get { return _isStopRequested; }
        } 

        public DateTime StartTime {
            // StartTime and SuspendDuration refer only to the root depth, which Reset replaces.
            get { return d0.StartTime; }
            set { d0.StartTime = value; }
        }

        public TimeSpan SuspendDuration {
            get { return d0.SuspendDuration; }
        }

        public event EventHandler<ProgressEvent> ThreadFinished;
        public event EventHandler<ProgressEvent> ProgressChanged;
        public event EventHandler<ProgressEvent> ProgressFactorSet;
        public event EventHandler<ProgressEvent> SuspendRequested;
        public event EventHandler<ProgressEvent> StopRequested;
        public event EventHandler<ProgressEvent> ResumeRequested;
        public event EventHandler<ProgressEvent> DepthPushed;
        public event EventHandler<ProgressEvent> DepthPopped;

        public void RequestStop(string message) {
            _isStopRequested = true;
            // Clearing the suspend flag keeps a later CheckSuspended call from blocking once a
            // stop has been asked for.
            _isSuspendRequested = false;
            if (StopRequested != null) StopRequested(this, CreateEvent(ProgressEventType.StopRequested, message));

            // this will cause this thread to wake up if it is waiting/suspended.
            lock (dummy) {
                Monitor.PulseAll(dummy);
            }
        }

        public void RequestSuspend(string message) {
            // No pulse here: the worker blocks only when it next calls CheckSuspended.
            _isSuspendRequested = true;
            if (SuspendRequested != null) SuspendRequested(this, CreateEvent(ProgressEventType.SuspendRequested, message));
        }

        public void RequestResume() {
            _isSuspendRequested = false;
            if (ResumeRequested != null) ResumeRequested(this, CreateEvent(ProgressEventType.ResumeRequested, null));

            // this will cause this thread to wake up if it is waiting/suspended.
            lock (dummy) {
                Monitor.PulseAll(dummy);
            }
        }

        public void CheckSuspended() {
            if (_isSuspendRequested) {
                DateTime now;
                TimeSpan duration;
                lock (dummy) {
                    now = DateTime.UtcNow;
                    // Monitor.Wait releases the lock while blocked and takes it back before
                    // returning; an interrupt ends the wait the same way a pulse does.
                    try {
                        // wait will block until it is notified. The flag is read again under the
                        // lock, since a resume or stop may have pulsed before it was taken.
                        if (_isSuspendRequested) Monitor.Wait(dummy);
                    } catch (ThreadInterruptedException) {
                    }
                    // The time spent waiting is added to every depth on the stack, so ToDepthData
                    // leaves it out of the elapsed time.
                    duration = DateTime.UtcNow - now;
                    for (int i = depthStack.Count - 1; i >= 0; i--) {
                        DepthDataInternal d = depthStack[i];
                        d.SuspendDuration += duration;
                    }
                }
            }
        }

        public int Depth {
            get {
                lock (dummy) {
                    return depthStack.Count - 1;
                }
            }
        }
        /// <summary>
        /// Calls nest, so each SuspendSetProgress needs a matching ResumeSetProgress.
        /// </summary>
        public void SuspendSetProgress() {
            lock (dummy) {
                suspendSetProgressCount++;
            } 
        }
        public void ResumeSetProgress() {
            lock (dummy) {
                suspendSetProgressCount--;
            }
        }
        public bool IgnoreSetProgress {
            get {
                lock (dummy) {
                    return suspendSetProgressCount > 0;
                }
            }
        }
        public void PushDepth(double? parentProgressFactor) {
            lock (dummy) {
                // Pushes and pops are both skipped while suppressed, so they stay balanced.
                if (IgnoreSetProgress) return;
                // The new level's Depth equals its index. A factor outside 0..1 is dropped by the
                // constructor, which leaves the level unlinked from its parent.
                DepthDataInternal d = new DepthDataInternal(depthStack.Count, parentProgressFactor);
                depthStack.Add(d);

                if (DepthPushed != null) {
                    ProgressEvent evt = CreateEvent(ProgressEventType.DepthPushed);
                    DepthPushed(this, evt);
                }
            }
        }

        public void PopDepth() {
            lock (dummy) {
                if (IgnoreSetProgress) return;
                if (depthStack.Count <= 1) throw new Exception("Depth already equals zero and cannot be popped.");
                
                // Raised before RemoveAt, so the event's depth and depth data still include the
                // level being popped.
                if (DepthPopped != null) {
                    ProgressEvent evt = CreateEvent(ProgressEventType.DepthPopped);
                    DepthPopped(this, evt);
                }

                int x = depthStack.Count - 1;
                depthStack.RemoveAt(x);
            }
        }

        public void SetProgress(string message, long value, long maxValue) {
            // With no ProgressChanged subscriber nothing is recorded, not even the roll-up into
            // the parent levels.
            if (ProgressChanged != null) {
                lock (dummy) {
                    if (IgnoreSetProgress) return;
                    // A non-positive maxValue becomes 1 and value becomes at least 1, so the call
                    // reports completion; for example (0, 0) becomes 1 of 1.
                    if (maxValue <= 0) {
                        if (value <= 0) value = 1;
                        maxValue = 1;
                    }
                    if (value < 0) value = 0;
                    int i = depthStack.Count - 1;
                    if (i < 0) {
                        return;
                    }
                    DepthDataInternal d = depthStack[i];

                    // Publishes at once on the first call after a push or a factor change, on
                    // reaching maxValue, on a change of depth, or on a zero value when the last
                    // reported percent was not zero or the message changed; otherwise the interval
                    // decides.
                    bool status = d.firstEvent || value == maxValue || i != lastDepth ||
                        // don't totally ignore 1st event, just report 0% progress
                        (value == 0 && (d.LastValue100 != 0 || String.Compare(message, d.Message) != 0));
                    DateTime utcNow = DateTime.UtcNow;
                    if (!status) {
                        if (EventIntervalSeconds.HasValue) {
                            TimeSpan ts = utcNow - lastProgressEvent;
                            status = ts.TotalSeconds >= EventIntervalSeconds.Value;
                        } else status = true;
                    }

                    // For example, with ProgressFactor 0.5, CrystalizedValue100 40, and value 30
                    // of 60, this gives 100*0.5*30/60 + 40 = 65.
                    double value100 = Math.Min(100.0,
                        100.0 * d.ProgressFactor * value / maxValue + d.CrystalizedValue100);
                    // Rounding to 8 places treats floating-point drift near 100 as exact
                    // completion and forces the event.
                    if (Math.Round(value100, 8) == 100.0) {
                        value100 = 100;
                        status = true;
                    }
                    if (status || value100 == 100) {
                        // will ensure that this event is fired
                        lastProgressEvent = utcNow;

                        lastDepth = i;
                        lastMessage = message;
                        lastProgressValue = value;
                        lastMaxValue = maxValue;
                        d.Message = message;
                        d.Value100 = value100;
                        d.firstEvent = false;
                        d.LastValue100 = d.Value100;

                        // Chunks this level held from finished deeper levels are dropped once it
                        // reports its own value.
                        for (int j = d.RunningValues100.Length - 1; j >= 0; j--) d.RunningValues100[j] = 0;

                        // adjust progress factor for each depth
                        double factor = 1.0;
                        // Walks toward the root and multiplies the parent factors. For example, a
                        // child at 50% with factor 0.2 sets its parent to the parent's
                        // LastValue100, plus the finished chunks, plus 10. The walk stops at the
                        // first level with no parent factor.
                        for (int j = i; j > 0; j--) {
                            double? parentBarFactor = depthStack[j].ParentProgressFactor;
                            if (!parentBarFactor.HasValue) {
                                break;
                            }
                            DepthDataInternal d2 = depthStack[j-1];
                            factor *= parentBarFactor.Value;
                            double progressChunk = value100 * factor;
                            double[] x = d2.RunningValues100;
                            // x[i] holds the chunks of finished children at depth i under d2; the
                            // array may be too short until a child at that depth first finishes.
                            double p = i < x.Length ? x[i] : 0;
                            double z = Math.Min(100.0, d2.LastValue100 + p + progressChunk);
                            if (Math.Round(z, 8) == 100.0) z = 100;
                            d2.Value100 = z;

                            // When the child reaches 100, its chunk is added for good to the
                            // parent's running total for depth i, so the next child at that depth
                            // builds on it; the array first grows to i+1 slots.
                            if (value100 == 100.0) {
                                // crystalize runningvalues100[i]
                                if (i >= x.Length) {
                                    double[] newRunningValues100 = new double[i + 1];
                                    for (int k = x.Length - 1; k >= 0; k--) newRunningValues100[k] = x[k];
                                    d2.RunningValues100 = newRunningValues100;
                                }
                                d2.RunningValues100[i] += progressChunk;
                            }
                        }

                        if (status) {
                            ProgressEvent evt = new ProgressEvent(this,
                                message, ProgressEventType.ProgressChanged,
                                i, value, maxValue, d.ProgressFactor, GetDepthData(utcNow), utcNow);
                            ProgressChanged(this, evt);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Set true by ThreadDone only at the root depth, and cleared by Reset.
        /// </summary>
        public bool IsThreadDone { get; set; }

        public void ThreadDone(string message) {
            if (this.IgnoreSetProgress) return;

            // Only a ThreadDone at the root marks the whole thread done; at deeper depths only the
            // event fires.
            if (this.Depth == 0) {
                this.IsThreadDone = true;
            }

            if (ThreadFinished != null) ThreadFinished(this, CreateEvent(ProgressEventType.ThreadFinished, message));

        }

        public double ProgressFactor {
            get {
                lock (dummy) {
                    int i = depthStack.Count - 1;
                    if (i < 0) {
                        return 0;
                    }
                    DepthDataInternal d = depthStack[i];
                    return d.ProgressFactor;
                }
            }
            set {
                lock (dummy) {
                    int i = depthStack.Count - 1;
                    if (i < 0) {
                        return;
                    }
                    DepthDataInternal d = depthStack[i];
                    d.ProgressFactor = value;
                    // A non-negative factor starts a new segment: the current Value100 becomes the
                    // base and the next SetProgress publishes at once. For example, with Value100
                    // 40 and factor 0.5, later progress adds up to 50 on top of 40.
                    if (value >= 0) {
                        d.CrystalizedValue100 = d.Value100;
                        d.firstEvent = true;
                    }
                    if (ProgressFactorSet != null) ProgressFactorSet(this, CreateEvent(ProgressEventType.ProgressFactorSet));
                }
            }
        }

        /// <summary>
        /// When message is null it falls back to the last SetProgress message and reuses the last
        /// value and max, so events that are not about progress still carry the last known
        /// progress.
        /// </summary>
        private ProgressEvent CreateEvent(ProgressEventType eventType, string message = null) {
            lock (dummy) {
                if (message == null) message = lastMessage;
                double progressFactor = 1.0;
                int depth = depthStack.Count - 1;
                if (depth >= 0) {
                    DepthDataInternal d = depthStack[depth];
                    progressFactor = d.ProgressFactor;
                }
                DateTime utcNow = DateTime.UtcNow;
                ProgressEvent evt = new ProgressEvent(this, message, eventType, depth, lastProgressValue, lastMaxValue,
                    progressFactor, GetDepthData(utcNow), utcNow);

                return evt;
            }
        }

        // utcNow = this method indirectly relies on DateTime.UtcNow, don't call it when there might be multiple
        // redundant calls to it.  e.g. only call it in public methods or contexts.  here, just send it in as a param.
        private IList<DepthData> GetDepthData(DateTime utcNow) {
            // Called only with the lock held, from SetProgress and CreateEvent; entry i of the
            // result describes depth i.
            DepthData[] x = new DepthData[depthStack.Count];
            for (int i = depthStack.Count - 1; i >= 0; i--) x[i] = depthStack[i].ToDepthData(utcNow);
            return x;
        }


        /// <summary>
        /// Progress state for one depth level, changed by the controller only while it holds its
        /// lock.
        /// </summary>
        private class DepthDataInternal {

            public int Depth;
            public DateTime StartTime = DateTime.MinValue;
            public TimeSpan SuspendDuration = TimeSpan.Zero;
            public double? ParentProgressFactor;
            public double ProgressFactor = 1;
            public double CrystalizedValue100 = 0;
            public double Value100 = 0;
            public double LastValue100 = 0;

            /// <summary>
            /// Indexed by the depth of deeper levels; it starts with one slot and grows in
            /// SetProgress.
            /// </summary>
            public double[] RunningValues100 = new double[1];
            public string Message = "";
            public bool firstEvent = true;
            public DepthDataInternal(int depth, double? parentProgressFactor) {
                Depth = depth;
                if (parentProgressFactor.HasValue) {
                    double x = parentProgressFactor.Value;
                    // A factor outside 0..1 leaves ParentProgressFactor null.
                    if (x >= 0 && x <= 1)
                        ParentProgressFactor = x;
                }
                StartTime = DateTime.UtcNow;
            }

            public DepthData ToDepthData(DateTime now) {
                TimeSpan ts = now - StartTime;
                TimeSpan actual = ts - SuspendDuration;
                double elapsedSecs = actual.TotalSeconds;
                // Extrapolates linearly: 30 s at 25% gives 1.2 s per percent and 90 s remaining.
                // At Value100 0, double division yields infinity or NaN.
                double elapsedSecPerPercent = actual.TotalSeconds / (double)Value100;
                double estRemainingSecs = (100.0 - (double)Value100) * elapsedSecPerPercent;

                DepthData x = new DepthData(Depth, Value100, Message, elapsedSecs, estRemainingSecs);
                return x;
            }

        }

    }
}
