// Stand-in for the device engine's message box callback: the
// engine puts a prompt here and waits for the user's answer (Win32 IDOK..IDNO value). The
// stand-in engine completes every flash without asking, so the prompt stays empty.
namespace TELVEVIO.CFPlus.ActiveXWrapper
{
    public class CMessageBoxCallbackAccess
    {
        private readonly object _sync = new object();
        private string _prompt = string.Empty;
        private string _message = string.Empty;
        private uint _messageButtons;
        private uint _userResponse;

        /// <summary>The pending prompt, empty when the engine asks nothing.</summary>
        public string Prompt
        {
            get { lock (_sync) return _prompt; }
        }

        public string Message
        {
            get { lock (_sync) return _message; }
        }

        /// <summary>Win32 MB_* button and icon flags of the pending prompt.</summary>
        public uint MessageButtons
        {
            get { lock (_sync) return _messageButtons; }
        }

        /// <summary>The user's answer as a Win32 dialog result (IDOK = 1 ... IDNO = 7).</summary>
        public uint UserResponse
        {
            set { lock (_sync) _userResponse = value; }
        }

        public void FreePrompt()
        {
            lock (_sync) _prompt = string.Empty;
        }

        public void FreeMessage()
        {
            lock (_sync)
            {
                _message = string.Empty;
                _messageButtons = 0;
            }
        }

        public void FreeMemoryPoints()
        {
            lock (_sync)
            {
                _prompt = string.Empty;
                _message = string.Empty;
                _messageButtons = 0;
                _userResponse = 0;
            }
        }
    }
}
