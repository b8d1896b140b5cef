/*
 * Base class for native-handle wrappers: it stores the pointer, exposes it and routes Dispose to
 * each subclass's Release.
 */
namespace USB.Core.Dream;

internal abstract class DreamRpcReferencedInstance : IDisposable
{
    internal IntPtr _handle;

    public abstract void Release();

    public DreamRpcReferencedInstance(IntPtr handle)
    {
        _handle = handle;
    }

    public virtual IntPtr GetHandle()
    {
        return _handle;
    }

    public void Dispose()
    {
        Release();
    }
}
