/*
 * Declares a disposable database contract that hands out boxes by address and tag, both optional,
 * plus a parameterless commit callback delegate.
 */
using System;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.LocalServer
{
    public interface IDatabase : IDisposable
    {
        IBox Cube(long destAddress = 0, byte[] tag = null);
    }
    public delegate void OnCommit();
}
