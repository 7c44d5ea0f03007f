/*
 * A Windows Forms user control base that holds a tracking prefix and offers overridable error,
 * warning, debug and notification hooks that do nothing by default.
 */
using System;
using System.Diagnostics;

namespace ZalreFen.SmartField
{
    public class BaseUserControl : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Hidden from debugger variable views; reached only through TrackPrefix.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        string trackPrefix;

        public BaseUserControl() : base() { }
        public BaseUserControl(string trackPrefix)
            : this()
        {
            // Stored as given, including null.
            this.TrackPrefix = trackPrefix;
        }

        protected string TrackPrefix
        {
            get { return this.trackPrefix; }
            set { this.trackPrefix = value; }
        }

        /// <summary>
        /// Every hook body is empty, so a call does nothing unless a subclass overrides that exact
        /// overload.
        /// </summary>
        protected virtual void TrackError(string source, Exception ex) { }
        protected virtual void TrackError(string source, Exception ex, string friendly) { }
        public virtual void TrackWarning(string message) { }
        protected virtual void TrackDebug(string source, string message) { }
        protected virtual void TrackNotify(string message) { }
        protected virtual void TrackNotify(string message, string extraInformation) { }
    }
}
