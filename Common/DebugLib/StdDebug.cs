/*
 * Debug-output helpers filtered by one static verbosity level: a message goes out only when that
 * level is not None and the message's level is numerically no higher than it. Most methods carry
 * Conditional("DEBUG"), so calls to them, argument evaluation included, are dropped from code
 * compiled without DEBUG. WriteToConsole and the ThrowException overloads stay in every build.
 * ReportError prefixes the message with the caller's file, line and level name, read from the
 * stack.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Globalization;

namespace Common.DebugLib
{
    /// <summary>
    ///  This is a global context for debugging. By including this in a source file all
    ///  static methods in this class are in context of that file. This is done to make code 
    ///  more readable by reducing clutter.
    /// </summary>
    public static class StdDebug
    {
        /// <summary>
        /// Indexed by the integer value of a DebugLevel, so the order of these names has to follow
        /// that enum's values.
        /// </summary>
        private static string[] DebugLevelString =
        {
            "None",
            "Exception",
            "Assert",
            "Error", 
            "Warning",
            "Info"
        };

        /// <summary>
        /// Shared by every caller in the process; Info is the starting level.
        /// </summary>
        private static DebugLevel s_debugLevel = DebugLevel.Info;

        /// <summary>
        ///  Sets the debug level, used to control the level of verbosity of messages in 
        ///  debug builds. Messages that are numbered higher than the debug level are not emitted.
        /// </summary>
        /// <param name="debugLevel">
        /// The <see cref="DebugLevel"/>.
        /// </param>
        [Conditional("DEBUG")]
        public static void SetDebugLevel(DebugLevel debugLevel)
        {
            s_debugLevel = debugLevel;
        }

        [Conditional("DEBUG")]
        public static void ReportError(DebugLevel debugLevel, string message)
        {
            // Passing 1 makes the reported frame the caller of this overload rather than the
            // overload itself.
            ReportError(debugLevel, message, 1);
        }

        
        [Conditional("DEBUG")]
        public static void ReportError(DebugLevel debugLevel, string message, int stackIndex)
        {
            if ((s_debugLevel == DebugLevel.None) || (debugLevel > s_debugLevel))
            {
                return;
            }

            // Frame 0 is this method, so stackIndex + 1 skips it: stackIndex 0 names this method's
            // direct caller, and the 1 passed by the two-argument overload also skips that
            // overload.
            StackFrame frame = new StackFrame(stackIndex + 1, true);
            StringBuilder stringBuilder = new StringBuilder();

            // Without debug symbols the file name is null and the line number is 0, so the message
            // reads "unknown file(0): ...".
            string file = frame.GetFileName();
            string method = frame.GetMethod().Name;
            int line = frame.GetFileLineNumber();

            if (file == null)
            {
                file = "unknown file";
            }

            stringBuilder.Append(file + "(" + line.ToString(CultureInfo.InvariantCulture) + "): " + DebugLevelString[(int)debugLevel] + ": " + message);
            Console.WriteLine(stringBuilder.ToString());
        }

        /// <summary>
        ///  Emit a string to the debugging console, if the debug level
        ///  is appropriate for this message.
        /// </summary>
        /// <param name="debugLevel">
        /// The <see cref="DebugLevel"/>.
        /// </param>
        /// <param name="message">
        /// The <see cref="string"/>.
        /// </param>
        [Conditional("DEBUG")]
        public static void Write(DebugLevel debugLevel, string message)
        {
            if (s_debugLevel == DebugLevel.None)
            {
                return;
            }
            if (debugLevel > s_debugLevel)
            {
                return;
            }
            // Unlike the other writers, this goes through Debug.Write to the trace listeners and
            // adds no newline.
            Debug.Write(message);
        }

        /// <summary>
        /// Emit a string to the console, if the debug level
        /// is appropriate for the message
        /// </summary>
        /// <param name="debugLevel">
        /// <see cref="DebugLevel"/>
        /// </param>
        /// <param name="message">
        /// <see cref="string"/> to be written.
        /// </param>
        [Conditional("DEBUG")]
        public static void WriteLine(DebugLevel debugLevel, string message)
        {
            if ((s_debugLevel == DebugLevel.None) || (debugLevel > s_debugLevel))
            {
                return;
            }
            Console.WriteLine(message);
        }

        /// <summary>
        /// Typical assert functionality in DEBUG builds.
        /// </summary>
        /// <param name="condition">
        ///  A boolean value to be tested.
        /// </param>
        /// <param name="message">
        ///  The error message to emit if the test fails.
        /// </param>
        [Conditional("DEBUG")]
        public static void Assert(bool condition, string message)
        {
            Debug.Assert(condition, message);
        }

        // This is a special method to be used by trace listeners and other tools that truly
        // must have information written to the system console. This should not typically
        // be called I only use it in a trace listener that copes with console output.
        public static void WriteToConsole(DebugLevel debugLevel, string message)
        {
            // Because this method has no Conditional attribute, the filter and the output also run
            // in release builds.
            if ((s_debugLevel == DebugLevel.None) || (debugLevel > s_debugLevel))
            {
                return;
            }
            Console.WriteLine(message);
        }

        /// <summary>
        /// Throw a debug exception object.
        /// </summary>
        /// <param name="description">
        /// The description carried by the exception.
        /// </param>
        public static void ThrowException(string description)
        {
            throw new DebugException(description);
        }

        /// <summary>
        /// Throw a debug exception object.
        /// </summary>
        /// <param name="description">
        /// The description carried by the exception.
        /// </param>
        /// <param name="innerException">
        /// The exception that caused this one.
        /// </param>
        public static void ThrowException(string description, Exception innerException)
        {
            throw new DebugException(description, innerException);
        }

    }
}
