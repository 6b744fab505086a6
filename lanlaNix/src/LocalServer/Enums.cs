/*
 * Enumerations of action kinds, stream access modes and swap kinds, each member given an explicit
 * number rather than its declaration order.
 */
namespace lanlaNix.LocalServer
{
    public enum ActionType
    {
        None = 0,
        Insert = 1,
        Delete = 2,
        Update = 3,
        SelectByKey = 7,
        Begin = 21,
    }

    public enum StreamAccess
    {
        ReadWrite = 0,
        Read = 1,
    }

    public enum SwapType
    {
        None = 0,
        Last = 1,
    }
}
