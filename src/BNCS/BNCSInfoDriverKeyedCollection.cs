using System.Collections.ObjectModel;

namespace GarlaTix.BNCS {
    /// <summary>
    /// Drivers are keyed by DeviceNumber, so two drivers with the same number cannot both be added.
    /// </summary>
    public class BNCSInfoDriverKeyedCollection : KeyedCollection<uint, BNCSInfoDriver> {
        protected override uint GetKeyForItem(BNCSInfoDriver item) {
            return item.DeviceNumber; // the key is the driver number.
        }
    }
}
