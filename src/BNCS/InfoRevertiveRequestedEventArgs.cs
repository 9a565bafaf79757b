/*
 * Carries the slot and message of a requested revertive; the message starts empty.
 */
using System;

namespace GarlaTix.BNCS {
    public class InfoRevertiveRequestedEventArgs : EventArgs {
        public uint Slot { get; set; }
        public string SlotMessage { get; set; } = string.Empty;
    }
}
