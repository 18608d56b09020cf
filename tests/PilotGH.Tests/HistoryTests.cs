/*
 * Covers conversation history at two levels: the agent's in-memory message list and the per-file
 * store on disk. The first test restores messages into an AgentClient, expects only the user and
 * assistant roles to be kept, then clears them along with the session id. The second creates two
 * conversations for one file under paths that differ in case and slashes. It saves messages, then
 * reopens a fresh HistoryManager to check listing, auto titles, counts, loading and deletion.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PilotGH.Agent;
using PilotGH.Core;
using PilotGH.Services;
using Xunit;

namespace PilotGH.Tests
{
    public class HistoryTests
    {
        [Fact]
        public void AgentKeepsConversationThroughSessionAndClearsIt()
        {
            var agent = new AgentClient(new PilotApiService());
            agent.RestoreMessage("user", "add a slider");
            agent.RestoreMessage("assistant", "Added a slider.");
            // A system role is dropped, so only two messages remain.
            agent.RestoreMessage("system", "ignored");

            var messages = agent.GetMessages();
            Assert.Equal(new[] { "user", "assistant" }, messages.Select(m => m.Role));
            Assert.Equal("add a slider", messages[0].Content);

            agent.ClearHistory();
            Assert.Empty(agent.GetMessages());
            Assert.Null(agent.SessionId);
        }

        [Fact]
        public void HistoryStoresConversationsPerFileWithAutoTitle()
        {
            var history = new HistoryManager();
            string file = Path.Combine(Path.GetTempPath(), "Bridge " + System.Guid.NewGuid().ToString("N") + ".gh");
            var first = history.CreateConversation(file);
            // Upper case and backslashes name the same file once normalised, so both conversations
            // list under it.
            var other = history.CreateConversation(file.ToUpperInvariant().Replace('/', '\\'));
            Assert.Equal("New chat", first.Title);

            string longPrompt = new string('w', 60);
            // The title is taken from the first user message, not from the first message, since
            // the assistant line comes first here.
            history.SaveMessages(first.Id, new List<HistoryMessage>
            {
                new HistoryMessage { Role = "assistant", Content = "hello" },
                new HistoryMessage { Role = "user", Content = longPrompt },
            });

            // A new manager reads the index from disk; both keys normalise to the same file.
            var reopened = new HistoryManager();
            var listed = reopened.ListConversations(file);
            Assert.Equal(new[] { first.Id, other.Id }.OrderBy(x => x), listed.Select(c => c.Id).OrderBy(x => x));
            var meta = listed.Single(c => c.Id == first.Id);
            // The 60-character prompt is cut to 47 characters plus "...", 50 in all.
            Assert.Equal(new string('w', 47) + "...", meta.Title);
            Assert.Equal(2, meta.MessageCount);
            Assert.Equal(longPrompt, reopened.LoadMessages(first.Id)[1].Content);
            // A different path lists nothing.
            Assert.Empty(reopened.ListConversations(file + ".other"));

            reopened.DeleteConversation(first.Id);
            // A deleted conversation loads as an empty list, and a fresh manager no longer lists
            // it.
            Assert.Empty(reopened.LoadMessages(first.Id));
            Assert.Equal(new[] { other.Id }, new HistoryManager().ListConversations(file).Select(c => c.Id));
        }
    }
}
