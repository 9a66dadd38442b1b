// SenseLib replacement (stubs/): the maker's library cannot be had; written from what ClientCommunication
// and MainWindow call.
using System;
using System.Collections.Generic;
using System.IO;

namespace SenseLib.Utils.DataIO
{
    /// <summary>
    /// Keeps the newest events in memory, up to capacity, and unless memoryOnly also appends each one
    /// to the file at path. After Close an Add throws.
    /// </summary>
    public class Logger
    {
        private readonly int capacity;
        private readonly Queue<string> events;
        private StreamWriter file;
        private bool closed;

        public Logger(int capacity, string path, bool memoryOnly)
        {
            this.capacity = capacity;
            this.events = new Queue<string>(capacity);

            if (!memoryOnly)
                this.file = new StreamWriter(path, true) { AutoFlush = true };
        }

        public void Add(Exception e)
        {
            this.Add(e.ToString());
        }

        public void Add(string text)
        {
            lock (this.events)
            {
                if (this.closed)
                    throw new ObjectDisposedException("Logger");

                string entry = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text;
                this.file?.WriteLine(entry);

                this.events.Enqueue(entry);
                if (this.events.Count > this.capacity)
                    this.events.Dequeue();
            }
        }

        /// <summary>
        /// The kept events, oldest first, or null when there are none.
        /// </summary>
        public string[] GetEvents()
        {
            lock (this.events)
            {
                return this.events.Count > 0 ? this.events.ToArray() : null;
            }
        }

        public void Clear()
        {
            lock (this.events)
            {
                this.events.Clear();
            }
        }

        public void Close()
        {
            lock (this.events)
            {
                this.closed = true;
                this.file?.Dispose();
                this.file = null;
            }
        }
    }
}
