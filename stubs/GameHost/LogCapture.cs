// Stand-in for the game's log file: console output (where ManualLogSource writes) is also kept in memory.
using System.IO;
using System.Text;

namespace GameHost
{
    /// <summary>
    /// Appends every write to the shared StringBuilder, locked on it, then forwards it to the
    /// wrapped writer.
    /// </summary>
    internal sealed class LogCapture : TextWriter
    {
        private readonly TextWriter _inner;
        private readonly StringBuilder _log;

        public LogCapture(TextWriter inner, StringBuilder log)
        {
            _inner = inner;
            _log = log;
        }

        public override Encoding Encoding => _inner.Encoding;

        public override void Write(char value)
        {
            lock (_log) _log.Append(value);
            _inner.Write(value);
        }

        public override void Write(string value)
        {
            lock (_log) _log.Append(value);
            _inner.Write(value);
        }

        public override void WriteLine(string value)
        {
            lock (_log) _log.Append(value).Append('\n');
            _inner.WriteLine(value);
        }

        public override void Flush() => _inner.Flush();
    }
}
