using System;
using System.IO;

namespace WAUMod
{
    /// <summary>
    /// Writes a message when a step starts, and that it is done when the step is disposed.
    /// </summary>
    internal class TextWriterMessageWrapper : IDisposable
    {
        private TextWriter _feedback;

        public TextWriterMessageWrapper(String message, TextWriter feedback)
        {
            _feedback = feedback;
            _feedback.WriteLine(message);
        }

        public void Dispose()
        {
            _feedback.WriteLine("\tDone.");
        }
    }
}
