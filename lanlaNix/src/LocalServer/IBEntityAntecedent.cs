/*
 * Declares a one-method contract that runs against a local box and returns a bool.
 */
using lanlaNix.LocalServer.IO;
using lanlaNix.LocalServer.Helper;
using System.Net.Sockets;

namespace lanlaNix.LocalServer
{
    public interface IBEntityAntecedent
    {
        bool Run(ILocalBox box);
    }


}
