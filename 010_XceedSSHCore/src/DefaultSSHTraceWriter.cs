using System.IO;

namespace Xceed.SSH.Core
{
  public interface ISSHTraceWriter
  {
    TextWriter ExternalTextWriter { get; set; }

    void WriteLine(string message);

    void WriteLine(string format, params object[] args);
  }

  /// <summary>
  /// Writes trace lines to the external writer when one is set, one whole line at a time from
  /// any thread, and drops them otherwise.
  /// </summary>
  public class DefaultSSHTraceWriter : ISSHTraceWriter
  {
    public DefaultSSHTraceWriter(TextWriter externalTextWriter)
    {
      this.m_externalTextWriter = externalTextWriter;
    }

    public TextWriter ExternalTextWriter
    {
      get { lock( this.m_lock ) return this.m_externalTextWriter; }
      set { lock( this.m_lock ) this.m_externalTextWriter = value; }
    }

    /// <summary>
    /// The message is written as it is, braces included.
    /// </summary>
    public void WriteLine(string message)
    {
      lock( this.m_lock )
      {
        if( this.m_externalTextWriter != null )
          this.m_externalTextWriter.WriteLine(message);
      }
    }

    public void WriteLine(string format, params object[] args)
    {
      this.WriteLine(string.Format(format, args));
    }

    private TextWriter m_externalTextWriter;
    private object m_lock = new object();
  }

  public interface ISSHUtilityManager
  {
  }

  /// <summary>
  /// The utility manager a connection uses when its caller gives none.
  /// </summary>
  public class DefaultSSHUtilityManager : ISSHUtilityManager
  {
    public DefaultSSHUtilityManager(object context)
    {
    }
  }
}
