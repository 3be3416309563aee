/*
 * Pairs an integer id with a timestamp, both fixed by the constructor and exposed without setters.
 */
namespace BraraVikCti
{
    using System;

    public class CallProcessed
    {
        private int _id;
        private DateTime _timeStamp;

        public CallProcessed(int id, DateTime timeStamp)
        {
            this._id = id;
            this._timeStamp = timeStamp;
        }

        public int Id
        {
            get { return this._id; }
        }

        public DateTime TimeStamp
        {
            get { return this._timeStamp; }
        }

        /// <summary>
        /// Shows the time with six fractional-second digits after a colon; an id of 7 gives text
        /// starting "Id[7] - TimeStamp[".
        /// </summary>
        public override string ToString()
        {
            return String.Format("Id[{0}] - TimeStamp[{1}]", this._id, this._timeStamp.ToString("yyyy.MM.dd HH:mm:ss:ffffff"));
        }
    }
}
