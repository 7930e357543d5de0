using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Google.Play.Games.Logging
{
    /// <summary>
    ///     Writes one line per message to standard error, with the level and the logging class's name.
    /// </summary>
    public class Logger
    {
        private readonly string _name;

        private Logger(string name)
        {
            _name = name;
        }

        /// <summary>
        ///     A logger named for the class whose code calls this.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Logger ForEnclosingType()
        {
            return new Logger(new StackFrame(1).GetMethod().DeclaringType.Name);
        }

        public void Info(params string[] parts)
        {
            Write("INFO", parts);
        }

        public void Warn(params string[] parts)
        {
            Write("WARN", parts);
        }

        public void Error(params string[] parts)
        {
            Write("ERROR", parts);
        }

        private void Write(string level, string[] parts)
        {
            Console.Error.WriteLine($"{level} {_name}: {string.Join(" ", parts)}");
        }
    }
}
