/*
 * Event data wrapping one trace text, set at construction and read-only.
 */
namespace BraraVikCti
{
    using System;

    public class NewCallTraceEventArgs : EventArgs
    {
        private string _text;

        public NewCallTraceEventArgs(string text)
        {
            this._text = text;
        }

        public string Text
        {
            get { return this._text; }
        }
    }
}
