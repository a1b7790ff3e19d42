using System;

namespace EvroVik.Handlers
{
    /// <summary>
    /// Marks a serial handler with the code it answers, its name, an example and a description.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class SerialHandlerAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the SerialHandlerAttribute class.
        /// </summary>
        /// <param name="values">The code, the name, an example and a description, in that order.</param>
        public SerialHandlerAttribute(string[] values)
        {
            Values = values;
        }

        /// <summary>Gets the code, the name, the example and the description.</summary>
        public string[] Values { get; private set; }

        /// <summary>Gets the code of the messages the handler answers.</summary>
        public string Code
        {
            get { return Values[0]; }
        }
    }
}
