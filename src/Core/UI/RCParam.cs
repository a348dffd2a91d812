/*
 * Holds per-cell layout settings as nullable fields, where null means the setting was not given.
 * RCParamCollection is a list that grows when indexed past its end and fills empty slots with a
 * fresh RCParam on read, so the indexer never returns null. Its get(i) reads without growing or
 * creating anything.
 */
using System.Collections.Generic;

namespace Quarelix.Core.UI
{
    // RC param block
    public class RCParam
    {
        public double? alignX = null;
        public double? alignY = null;
        public double? fillX = null;
        public double? fillY = null;
        public object alignYWith = null;
        public object alignXWith = null;
        public Insets insets = null;
        public double? expand = null; // expand or shrink
        public double? shrink = null;
        public double? percent = null; // relative to parent if stacked this is a width/height, otherwise x/y
        public double? expandRow = null;
        public double? shrinkRow = null;
        public double? expandCol = null;
        public double? shrinkCol = null;
        public RCCover cover = null;

        // overrides
        public bool? ignoreMax = null;
        public bool? ignoreMin = null;
        public int? prefWidth = null;
        public int? prefHeight = null;
        public int? gap = null;

        public RCParam() { }
    }

    public class RCParamCollection : List<RCParam>
    {
        public RCParamCollection() { }

        new public RCParam this[int i]
        {
            get
            {
                // Reading past the end pads with null slots first, so with Count 2 and i = 5, four
                // nulls are added and index 5 exists.
                if (i >= Count)
                {
                    AddRange(new RCParam[i - Count + 1]);
                }

                RCParam p = base[i];
                // An empty slot is filled and stored, so later reads of the same index return the
                // same object.
                if (p == null)
                {
                    p = new RCParam();
                    base[i] = p;
                }

                return p;
            }
            set
            {
                // The setter pads the same way; a null value leaves a slot that the getter later
                // replaces.
                if (i >= Count) AddRange(new RCParam[i - Count + 1]);
                base[i] = value;
            }
        }

        /// <summary>
        /// Returns null for an index past the end or an unfilled slot, without adding anything.
        /// </summary>
        internal RCParam get(int i)
        {
            if (i >= Count) return null;
            return base[i];
        }
    }
}
