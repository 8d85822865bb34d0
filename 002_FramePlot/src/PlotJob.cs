using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.PlottingServices;

namespace FramePlot
{
    /// <summary>
    /// Wrapper for everything the actual plot job needs.  This can be
    /// passed back into the calling process if the caller wants to take
    /// the PlotInfo object and pass it into a plot engine elsewhere in
    /// the calling context.
    /// </summary>
    public sealed class PlotJob : IDisposable
    {
        /// <summary>
        /// Plot information specific to the job at hand.
        /// </summary>
        public PlotInfo Info { get; private set; }

        /// <summary>
        /// The transformed plot settings.
        /// </summary>
        public PlotSettings Settings { get; private set; }

        /// <summary>
        /// Constructor for an entire plot job.
        /// </summary>
        public PlotJob(PlotInfo info, PlotSettings settings)
        {
            // Both arguments are stored as given with no null check. The job takes ownership of
            // the settings and releases them in Dispose.
            Info = info;
            Settings = settings;
        }

        /// <summary>
        /// Disposable pattern for this job.  We have our transformed PlotSettings
        /// to dispose, so we need to do just that.
        /// </summary>
        public void Dispose()
        {
            // Any exception thrown while disposing the settings is swallowed so Dispose never
            // throws. Settings is cleared afterwards, so a second call skips the dispose.
            try { if (Settings != null) { Settings.Dispose(); } } catch { /* ignore */ }
            Settings = null;
            // Info is only dropped here, never disposed, because this job does not own it.
            Info = null;
        }
    }
}
