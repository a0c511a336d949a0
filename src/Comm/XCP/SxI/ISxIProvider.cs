/*
 * Contract for an XCP serial transport that opens and closes a port, sends raw or checksummed
 * messages, and turns received bytes into XCP frames.
 */
using System;
namespace bravelia.Comm.XCP.SxI
{
    public interface ISxIProvider : IDisposable
    {
        string Port { get; }

        event EventHandler<SxIEventArgs> SxIDataReceived;

        bool isAvailable();
        bool open();
        void reset();
        void close();
        int send(byte[] data);
        int sendMsg(byte[] data);
        bool getFrameFromData(XCPType type, string source, byte[] data, out XCPFrame frame);
    }
}
