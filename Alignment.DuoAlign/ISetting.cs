namespace Alignment.DuoAlign
{
    /// <summary>
    /// An ISetting represents a setting available for modification on the screen by the clients.
    /// </summary>
    /// <typeparam name="T">The data type of the setting.</typeparam>
    public interface ISetting<T>
    {
        /// <summary>
        /// Gets the default value of the setting.  The setting implementation may choose to use this value when a file is not present or cannot be accessed.
        /// </summary>
        T DefaultValue
        {
            // Called when loading finds no usable value.
            get;
        }

        /// <summary>
        /// Changes the setting implementation in whatever fashion the setting is stored by the implementation.
        /// </summary>
        /// <param name="value">The value to save.</param>
        void Save(T value);

        /// <summary>
        /// Gets the value of the setting, possibly using the default value.
        /// </summary>
        /// <returns>The value of the setting.</returns>
        T Load();
    }
}
