using System.Collections.Generic;
using PilotGH.Models;

namespace PilotGH.Agent
{
    /// <summary>
    /// The conversation held with the agent: the server's session id and the ordered messages.
    /// </summary>
    internal class AgentSession
    {
        public string SessionId { get; set; }

        public List<ChatMessage> Messages { get; } = new List<ChatMessage>();

        public void AddUserMessage(string content)
        {
            Messages.Add(new ChatMessage { Role = "user", Content = content });
        }

        public void AddAssistantMessage(string content)
        {
            Messages.Add(new ChatMessage { Role = "assistant", Content = content });
        }

        /// <summary>
        /// Empties the history and forgets the session id, so the next message starts a new server
        /// session.
        /// </summary>
        public void Clear()
        {
            Messages.Clear();
            SessionId = null;
        }
    }
}
