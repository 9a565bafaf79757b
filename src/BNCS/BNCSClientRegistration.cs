using System;
using System.Collections.Generic;
using GarlaTix.Extensions;

namespace GarlaTix.BNCS
{
    /// <summary>
    /// One contiguous span of subscribed indices, both ends inclusive.
    /// </summary>
    public class BNCSClientRegistrationRange
    {
        public uint StartIndex { get; set; }
        public uint EndIndex { get; set; }

        public override string ToString()
        {
            return StartIndex + "-" + EndIndex;
        }
    }

    /// <summary>
    /// The indices of one device that a CSI client is registered for. Revertives and database changes
    /// for the device are passed in by BNCSCsi and raised to subscribers from here.
    /// </summary>
    public class BNCSClientRegistration
    {
        public uint DeviceNumber { get; }

        public List<BNCSClientRegistrationRange> SlotRanges { get; } = new List<BNCSClientRegistrationRange>();

        /// <summary>
        /// Raised for a revertive whose index lies in one of the SlotRanges.
        /// </summary>
        public event EventHandler<BncsSpecificClientEventArgs> RevertiveReceived;

        public event EventHandler<BncsClientDatabaseChangeEventArgs> DatabaseChanged;

        public BNCSClientRegistration(uint device)
        {
            DeviceNumber = device;
        }

        /// <summary>
        /// Replaces the ranges with those made from the given indices, which may arrive unsorted.
        /// </summary>
        public void UpdateRegistrations(List<uint> indices)
        {
            indices.Sort();
            SlotRanges.Clear();
            foreach (Tuple<uint, uint> span in indices.Partition())
            {
                SlotRanges.Add(new BNCSClientRegistrationRange { StartIndex = span.Item1, EndIndex = span.Item2 });
            }
        }

        public void IncomingRevertive(BncsSpecificClientEventArgs e)
        {
            foreach (BNCSClientRegistrationRange range in SlotRanges)
            {
                if (e.Index >= range.StartIndex && e.Index <= range.EndIndex)
                {
                    RevertiveReceived?.Invoke(this, e);
                    return;
                }
            }
        }

        public void IncomingDatabaseChange(BncsClientDatabaseChangeEventArgs e)
        {
            DatabaseChanged?.Invoke(this, e);
        }

        public int GetRevertiveReceivedHandlerCount()
        {
            return RevertiveReceived?.GetInvocationList().Length ?? 0;
        }

        public override string ToString()
        {
            return DeviceNumber + " (" + SlotRanges.Delimit(',') + ")";
        }
    }
}
