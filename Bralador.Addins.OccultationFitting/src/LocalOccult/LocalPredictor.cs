/*
 * Plain result holders for a local prediction run. Each predicted event pairs an OwcEvent with its
 * elements text and its parsed OccelmntPrediction, and the run result gathers those events with a
 * success flag, error text, duration, the Occelmnt file text and a log.
 */
using System;
using System.Collections.Generic;
using Bralador.Model.Helpers;

namespace Bralador.Addins.OccultationFitting.LocalOccult
{
    /// <summary>
    /// A predicted event: the event, its elements and the parsed prediction.
    /// </summary>
    internal sealed class LocalPredictedEvent
    {
        public OwcEvent Event;
        public string Elements;
        public OccelmntPrediction Prediction;
    }

    internal sealed class LocalPredictionResult
    {
        public bool Success;
        /// <summary>
        /// Error and OccelmntFile start empty, and Events and Log start as empty lists, so a caller
        /// can append or read them without null checks.
        /// </summary>
        public string Error = string.Empty;
        public TimeSpan Duration;
        public List<LocalPredictedEvent> Events = new List<LocalPredictedEvent>();
        public string OccelmntFile = string.Empty;
        public List<string> Log = new List<string>();
    }
}
