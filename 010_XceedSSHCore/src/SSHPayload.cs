using System.IO;

namespace Xceed.SSH.Core
{
  /// <summary>
  /// Data carried on the wire: SSHPacketPayload puts its ID byte in front of the body, while key
  /// and signature payloads are the body alone. WriteBody and ReadBody move the body to and from
  /// a stream.
  /// </summary>
  public abstract class SSHPayload
  {
    public virtual int GetCurrentSize()
    {
      return this.DoGetCurrentSize();
    }

    public int WriteBody(Stream stream)
    {
      return this.DoWrite(stream);
    }

    public void ReadBody(Stream stream, ref int count)
    {
      this.DoRead(stream, ref count);
    }

    protected abstract int DoGetCurrentSize();

    protected abstract void DoRead(Stream stream, ref int count);

    protected abstract int DoWrite(Stream stream);
  }
}
