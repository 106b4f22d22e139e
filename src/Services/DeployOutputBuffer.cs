/*
 * Collects output lines in one StringBuilder, returns them as a single string and empties them on
 * Clear; no method here updates LastUpdate, so callers must set it.
 */
using System;
using System.Text;

namespace Code.Services
{
    /// <summary>
    /// Класс для буферизации вывода деплоя перед отправкой в SignalR
    /// </summary>
    internal class DeployOutputBuffer
    {
        private readonly StringBuilder _outputBuffer = new StringBuilder();
        public DateTime LastUpdate { get; set; } = DateTime.UtcNow;

        public void AppendLine(string line)
        {
            _outputBuffer.AppendLine(line);
        }

        public string GetBufferedOutput()
        {
            // Reading does not empty the buffer, and each line ends with Environment.NewLine, so
            // appending "a" and "b" on Windows yields "a\r\nb\r\n".
            return _outputBuffer.ToString();
        }

        public void Clear()
        {
            _outputBuffer.Clear();
        }
    }
}
