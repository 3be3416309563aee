/*
 * Event data carrying one Uri, set when constructed and exposed read-only through Target.
 */
using System;

namespace BraraVik.ViewModel
{
    public class OpenUriRequestedEventArgs : EventArgs
    {
        private Uri _target;
        public OpenUriRequestedEventArgs(Uri target)
        {
            _target = target;
        }

        public Uri Target
        {
            get { return _target; }
        }
    }
}
