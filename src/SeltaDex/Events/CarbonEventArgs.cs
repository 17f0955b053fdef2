/*
 * Event arguments carrying the chosen carbon filter kind and an integer value for it.
 */
namespace SeltaDex.Events
{
    using System;

    using SeltaDex.Enumerations;

    public class CarbonEventArgs : EventArgs
    {
        public CarbonFilterType CarbonFilter { get; set; }

        public int CarbonFilterData { get; set; }
    }
}
