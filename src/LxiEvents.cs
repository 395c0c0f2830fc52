using System;

namespace Keysight.Ccl.Api.Lxi
{
    /// <summary>
    /// Firmware status changed event args.
    /// </summary>
    public class FirmwareStatusChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FirmwareStatusChangedEventArgs"/> class.
        /// </summary>
        /// <param name="status">Firmware status.</param>
        public FirmwareStatusChangedEventArgs(LxiFirmwareStatus status)
        {
            // The status is fixed at construction; the private setter keeps handlers from changing
            // it.
            Status = status;
        }

        /// <summary>
        /// Gets the firmware status.
        /// </summary>
        public LxiFirmwareStatus Status { get; private set; }
    }

    /// <summary>
    /// Data value changed event args.
    /// </summary>
    public class DataChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DataChangedEventArgs"/> class.
        /// </summary>
        /// <param name="dataId">Data that was changed.</param>
        public DataChangedEventArgs(LxiDataId dataId)
        {
            // Carries only the id of the changed item; handlers read the new value from the data
            // manager themselves, as DataChangeHandler does with LciInProgress.
            DataId = dataId;
        }

        /// <summary>
        /// Gets id value of the data that was changed.
        /// </summary>
        public LxiDataId DataId { get; private set; }
    }
}
