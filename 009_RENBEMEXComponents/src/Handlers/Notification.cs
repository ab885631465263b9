/*
 * Value wrapper around one ServiceHandler set by the constructor; a default instance's Handler is
 * null.
 */
namespace RENBEMEX.Components.Handlers
{
    internal struct Notification
    {
        private ServiceHandler m_handler;
        public Notification(ServiceHandler handler) { m_handler = handler; }
        public ServiceHandler Handler { get { return m_handler; } }
    }
}
