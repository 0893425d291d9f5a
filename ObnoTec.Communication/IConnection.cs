namespace ObnoTec.Communication
{
    using System;

    /// <summary>
    /// An open connection to a unit, as Connect hands it back.
    /// </summary>
    public interface IConnection : IDisposable
    {
        void WriteBytes(byte[] buffer, int offset, int count);

        int ReadBytes(byte[] buffer, int offset, int count);

        void Ping();

        void Name();
    }
}
