/*
 * Event data carrying the selected PhaseModel to subscribers.
 */
using System;
using SeltaDex.Models;

namespace SeltaDex
{
    public class PhaseChangedEventArgs : EventArgs
    {
        public PhaseModel SelectedPhaseModel { get; set; }
    }
}
