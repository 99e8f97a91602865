/*
 * Covered is true unless the window is in the foreground, unlocked, and has a valid session.
 */
namespace LanneVo.Windows
{
    internal sealed class LibraryPrivacyState
    {
        private bool foreground;
        private bool locked;
        private bool session;
        internal bool Covered { get { return !foreground || locked || !session; } }
        internal bool Locked { get { return locked; } }
        internal void SetSession(bool valid) { session = valid; }
        internal void Activate() { foreground = true; }
        internal void Deactivate() { foreground = false; }
        internal void Lock() { locked = true; foreground = false; }
        /// <summary>
        /// Unlocking leaves foreground false, so content stays covered until Activate runs again.
        /// </summary>
        internal void Unlock() { locked = false; foreground = false; }
    }
}
