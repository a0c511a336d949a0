using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using bravelia.Helpers;
using bravelia.Logging;

namespace bravelia.Comm
{
    /// <summary>
    /// One background thread serving all registered masters: connects the Automatic ones, checks
    /// silent connections with a status request and gives each master its idle time (onIdle).
    /// </summary>
    public static class CommKernel
    {
        private const int CycleTimeMs = 10;
        private static readonly ILog mLogger = LogManager.GetLogger(typeof(CommKernel));
        private static readonly List<CommMaster> mClients = new List<CommMaster>();
        /// <summary>
        /// TimeBase ticks of the last connect attempt per master.
        /// </summary>
        private static readonly Dictionary<CommMaster, long> mLastConnectAttempt = new Dictionary<CommMaster, long>();
        private static Thread mThread;

        public static void RegisterClient(CommMaster client)
        {
            lock (mClients)
            {
                if (!mClients.Contains(client))
                    mClients.Add(client);
                if (mThread == null)
                {
                    mThread = new Thread(run) { IsBackground = true, Name = nameof(CommKernel) };
                    mThread.Start();
                }
            }
        }

        public static void DeregisterClient(CommMaster client)
        {
            lock (mClients)
            {
                mClients.Remove(client);
                mLastConnectAttempt.Remove(client);
                // Waits until the thread has left the master's cycle, so no call reaches it after
                // deregistration.
                while (mBusyClient == client && Thread.CurrentThread != mThread)
                    Monitor.Wait(mClients, CycleTimeMs);
            }
        }

        private static CommMaster mBusyClient;

        private static long msToTicks(int ms) => ms * Stopwatch.Frequency / 1000;

        private static void run()
        {
            while (true)
            {
                CommMaster[] clients;
                lock (mClients)
                {
                    // The thread ends with the last master and starts again with the next one.
                    if (mClients.Count == 0)
                    {
                        mThread = null;
                        return;
                    }
                    clients = mClients.ToArray();
                }
                foreach (var client in clients)
                {
                    lock (mClients)
                    {
                        if (!mClients.Contains(client))
                            continue;
                        mBusyClient = client;
                    }
                    try
                    {
                        serve(client);
                    }
                    catch (Exception ex)
                    {
                        mLogger.Error("comm kernel", ex);
                    }
                    finally
                    {
                        lock (mClients)
                        {
                            mBusyClient = null;
                            Monitor.PulseAll(mClients);
                        }
                    }
                }
                Thread.Sleep(CycleTimeMs);
            }
        }

        private static void serve(CommMaster client)
        {
            long now = TimeBase.ElapsedTicks;
            if (!client.Connected)
            {
                if (client.ConnectBehaviour != ConnectBehaviourType.Automatic)
                    return;
                // A failed attempt is repeated after one alive cycle.
                lock (mClients)
                {
                    if (mLastConnectAttempt.TryGetValue(client, out long last) && now - last < msToTicks(client.getAliveCycleTime()))
                        return;
                    mLastConnectAttempt[client] = now;
                }
                client.internalConnect();
                return;
            }
            // A connection silent for one alive cycle is tested; no answer ends it.
            if (now - client.LastReceivedTime >= msToTicks(client.getAliveCycleTime()) && !client.internalGetStatus())
            {
                client.setConnectionState<IResponse>(null);
                return;
            }
            client.onIdle();
        }
    }
}
