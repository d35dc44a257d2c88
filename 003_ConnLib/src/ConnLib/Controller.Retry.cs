/*
 * Retry puts the saved backup command back at the head of the shared command list, under the lock,
 * so it is popped next. SendDirect is an empty hook.
 */
namespace ConnLib
{
    public delegate void MessageHandler(object sender, string strMessage);
    public delegate void StateHandler(object sender, bool bState);

    public abstract partial class Controller
    {
        protected virtual void Retry()
        {
            if (!m_isEnableRetry)
                return;

            Log.PrintLog.Log("[CommandDeliver] Retry Command = {0}", m_strBackupCommand);

            lock (m_objLock)
            {
                m_listCommand.Insert(0, m_strBackupCommand);
                // A second Retry then queues only an empty string.
                m_strBackupCommand = string.Empty;
            }
        }

        public virtual void SendDirect(string strCommand)
        {
            // must use override.
        }
    }
}
