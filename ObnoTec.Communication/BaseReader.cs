/*
 * Base for unit connections. The public Dispose forwards to Dispose(true), so a subclass releases
 * its resources in a single override; because no finalizer exists here, Dispose(false) is never
 * called.
 */
namespace ObnoTec.Communication
{
    public abstract class BaseReader : IConnection
    {
        public abstract void WriteBytes(byte[] buffer, int offset, int count);

        public abstract int ReadBytes(byte[] buffer, int offset, int count);

        public abstract void Ping();

        public abstract void Name();

        public void Dispose()
        {
            this.Dispose(true);
        }

        protected abstract void Dispose(bool disposing);
    }
}
