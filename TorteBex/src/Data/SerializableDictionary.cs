using System.Collections.Generic;

namespace TorteBex.Data
{
    /// <summary>
    /// The dictionary type of the stored requests and results; it is used as a plain Dictionary.
    /// </summary>
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}
