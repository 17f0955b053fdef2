/*
 * Event data listing material and category ids, with Isolate and Canceled flags that any holder
 * can set.
 */
using System;
using System.Collections.Generic;

namespace SeltaDex
{
    public class IsolateMaterialEventArgs : EventArgs
    {
        public ICollection<int> MaterialId { get; set; }
        public ICollection<int> CategotylId { get; set; }
        public bool Isolate { get; set; }
        public bool Canceled { get; set; }
    }
}
