/*
 * Event arguments that carry one payload of any type. Data starts at the type's default value and
 * is set after construction.
 */
using System;

namespace EventData
{
    public class DataEventArgs<TEventDataType> : EventArgs
    {
        #region Fields
        private TEventDataType _data;
        #endregion

        #region Constructors
        public DataEventArgs()
        {

        }
        #endregion

        #region Properties

        public TEventDataType Data
        {
            get { return _data; }
            set { _data = value; }
        }

        #endregion

    }
}
