namespace ObnoTec.Communication
{
    using System;
    using System.Net.Sockets;

    /// <summary>
    /// Derives from SocketException; Helper.Connect rethrows an abort before its SocketException
    /// handler, so the reset Reason stays.
    /// </summary>
    [Serializable]
    public class AbortedException : SocketException
    {
        public AbortedException()
        {
        }
    }
}
