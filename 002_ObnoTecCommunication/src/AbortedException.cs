namespace ObnoTec.Communication
{
    using System;
    using System.Net.Sockets;

    /// <summary>
    /// Derives from SocketException so the SocketException handler in Helper.Connect marks an abort
    /// as "UnknownError" and rethrows it.
    /// </summary>
    [Serializable]
    public class AbortedException : SocketException
    {
        public AbortedException()
        {
        }
    }
}
