// Stand-in for a CAN bus with its interface driver: every frame sent through sendMsg is padded
// like on the wire and delivered, in send order and on one bus thread, to the handlers registered
// for its id. Clients (UDS, XCP, CCP masters) and simulated ECUs attach alike by registering
// their receive ids and sending their frames through the same bus.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using bravelia.Comm.CAN;

namespace bravelia.Stubs
{
    public sealed class LoopbackCANProvider : ICANProvider, IDisposable
    {
        private static readonly int[] mFDLengths = { 8, 12, 16, 20, 24, 32, 48, 64 };
        private readonly Dictionary<uint, List<EventHandler<CANEventArgs>>> mClients = new Dictionary<uint, List<EventHandler<CANEventArgs>>>();
        private readonly BlockingCollection<CANFrame> mBus = new BlockingCollection<CANFrame>();
        private readonly Thread mThread;

        public LoopbackCANProvider()
        {
            mThread = new Thread(run) { IsBackground = true, Name = "LoopbackCAN" };
            mThread.Start();
        }

        public int sendMsg(uint id, byte[] data, bool classicCAN, int maxFrameLen, byte fillByte)
        {
            int maxLen = classicCAN ? 8 : Math.Min(maxFrameLen, 64);
            if (data.Length > maxLen || mBus.IsAddingCompleted)
                return 0;
            int len = classicCAN ? 8 : mFDLengths.First(l => l >= data.Length);
            byte[] frame = Enumerable.Repeat(fillByte, len).ToArray();
            Buffer.BlockCopy(data, 0, frame, 0, data.Length);
            mBus.Add(new CANFrame(id, frame));
            return data.Length;
        }

        public void registerClient(uint id, EventHandler<CANEventArgs> handler)
        {
            lock (mClients)
            {
                if (!mClients.TryGetValue(id, out var list))
                    mClients[id] = list = new List<EventHandler<CANEventArgs>>();
                list.Add(handler);
            }
        }

        public void unregisterClient(EventHandler<CANEventArgs> handler)
        {
            lock (mClients)
                foreach (var list in mClients.Values)
                    list.RemoveAll(h => h == handler);
        }

        private void run()
        {
            foreach (CANFrame frame in mBus.GetConsumingEnumerable())
            {
                EventHandler<CANEventArgs>[] handlers;
                lock (mClients)
                    handlers = mClients.TryGetValue(frame.ID, out var list) ? list.ToArray() : new EventHandler<CANEventArgs>[0];
                foreach (var h in handlers)
                {
                    try { h(this, new CANEventArgs(frame)); }
                    catch (Exception ex) { Console.Error.WriteLine("LoopbackCAN: " + ex); }
                }
            }
        }

        public void Dispose()
        {
            mBus.CompleteAdding();
            mThread.Join(1000);
        }
    }
}
