/*
 * Contract for a numbered slot that handles info write and database messages, returns result codes
 * and raises revertive-request events.
 */
using System;

namespace GarlaTix.BNCS
{
    public interface IHandleInfoSlot
    {
        event EventHandler<InfoRevertiveRequestedEventArgs> InfoRevertiveRequested;

        uint Slot { get; }

        HandleInfoWriteResult HandleInfoWrite(string slotMessage);
        HandleInfoDatabaseResult HandleInfoDatabase(uint database, string databaseMessage);
    }
}
