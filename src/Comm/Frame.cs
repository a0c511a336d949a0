using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using bravelia.Helpers;

namespace bravelia.Comm
{
    /// <summary>
    /// Kind of frame passed with FrameQueue.FrameAdded; UDS and DoIP frames are added as 0.
    /// </summary>
    public enum E_TYPE : ushort
    {
        Diagnose = 0,
        CCP = 1,
        XCP = 2
    }

    /// <summary>
    /// One logged protocol frame, stamped with the DAQ time base when created.
    /// </summary>
    public abstract class Frame
    {
        protected Frame(bool isMasterFrame)
        {
            IsMasterFrame = isMasterFrame;
            Time = TimeBase.getDAQTime();
        }

        /// <summary>
        /// Creation time in seconds.
        /// </summary>
        public double Time { get; }
        /// <summary>
        /// True for frames sent by this side (master/client), false for received ones.
        /// </summary>
        public bool IsMasterFrame { get; }
        public byte[] Data { get; internal set; }

        public string getTimeStr()
        {
            return Time.ToString("F6", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "->" for sent frames, "<-" for received ones.
        /// </summary>
        public string getRWIndicator()
        {
            return IsMasterFrame ? "->" : "<-";
        }

        /// <summary>
        /// Data as hex bytes separated by blanks, e.g. "11 22 08 41".
        /// </summary>
        public string getDataStr()
        {
            return Data == null ? string.Empty : string.Join(" ", Data.Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// Data as ASCII text; control characters, bytes above 0x7F and notAllowed show as '.'.
        /// </summary>
        public string getDataASCIIStr(char notAllowed)
        {
            if (Data == null)
                return string.Empty;
            StringBuilder sb = new StringBuilder(Data.Length);
            foreach (byte b in Data)
                sb.Append(b < 0x20 || b > 0x7E || b == notAllowed ? '.' : (char)b);
            return sb.ToString();
        }

        public abstract string toCSV();

        public abstract string toClipboard();
    }

    /// <summary>
    /// Process-wide log of the frames of one protocol, holding the last MaxFrames frames.
    /// </summary>
    public abstract class FrameQueue<T> where T : Frame
    {
        public const int MaxFrames = 100000;

        private readonly Queue<T> mFrames = new Queue<T>();

        public abstract string LogFileName { get; }
        public abstract string LogFileCSVHeader { get; }

        /// <summary>
        /// Raised for each added frame with the frame and its kind (E_TYPE).
        /// </summary>
        public event Action<T, ushort> FrameAdded;

        protected void addFrame(T frame, ushort type = 0)
        {
            lock (mFrames)
            {
                if (mFrames.Count >= MaxFrames)
                    mFrames.Dequeue();
                mFrames.Enqueue(frame);
            }
            FrameAdded?.Invoke(frame, type);
        }

        /// <summary>
        /// The logged frames, oldest first.
        /// </summary>
        public T[] getFrames()
        {
            lock (mFrames)
                return mFrames.ToArray();
        }

        public void clear()
        {
            lock (mFrames)
                mFrames.Clear();
        }

        /// <summary>
        /// Writes the header and one CSV line per logged frame to LogFileName in directory.
        /// </summary>
        /// <returns>The path of the written file.</returns>
        public string saveCSV(string directory)
        {
            string path = Path.Combine(directory, LogFileName);
            File.WriteAllLines(path, new[] { LogFileCSVHeader }.Concat(getFrames().Select(f => f.toCSV())));
            return path;
        }
    }
}
