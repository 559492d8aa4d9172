namespace ValdaTec.Models
{
    /// <summary>
    /// The source Func runs on the first read and again only after Clear. ToString also triggers it
    /// if no value is cached yet.
    /// </summary>
    public interface ILazyLoadedCachedValue<T>
    {
        /// <summary>
        ///     Gets the cached value. If this value has not previously been retrieved, the Func passed to the constructor of this
        ///     object will be invoked to return the value,
        ///     which is then stored in this object for returning to subsequent callers.
        /// </summary>
        T Value { get; }

        /// <summary>
        ///     Clears the cached value. The next call to get the Cachd Value will return the value received from the Func callback
        ///     specified in the constructor.
        /// </summary>
        void Clear();

        /// <summary>
        ///     Converts the cached value to a string, forcing a refresh from source if the Cached Value has not yet been retrieved
        ///     and stored.
        /// </summary>
        /// <returns></returns>
        string ToString();
    }
}
