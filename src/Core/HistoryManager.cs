/*
 * Stores chat conversations as JSON under the user's AppData folder, grouped by Grasshopper file
 * path. An index of conversation metadata is read once when the object is built, kept in memory
 * and rewritten in full after every change. Each conversation's messages live in their own
 * "<id>.json" file, which is overwritten as a whole on every save. CreateConversation and
 * SaveMessages write the message file first and then update the in-memory index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace PilotGH.Core
{
    internal class HistoryManager
    {
        private static readonly string HistoryDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Grasshopper", "PilotGH", "history");

        private static readonly string IndexPath = Path.Combine(HistoryDir, "index.json");
        /// <summary>
        /// The in-memory index is the only copy that is listed and edited. Changes made to
        /// index.json by anything else after construction are not seen and are overwritten on the
        /// next save.
        /// </summary>
        private List<ConversationMeta> _index;

        /// <summary>
        /// The folder is created before the index is read. If it already exists, this does nothing.
        /// </summary>
        public HistoryManager()
        {
            Directory.CreateDirectory(HistoryDir);
            _index = LoadIndex();
        }

        /// <summary>
        /// The path is normalized the same way it was when stored, so differences in slashes or
        /// case still match. Results are sorted newest update first.
        /// </summary>
        public List<ConversationMeta> ListConversations(string ghFilePath)
        {
            string key = NormalizeKey(ghFilePath);
            return _index.Where(c => c.GhFileKey == key)
                         .OrderByDescending(c => c.UpdatedAt)
                         .ToList();
        }

        public ConversationMeta CreateConversation(string ghFilePath)
        {
            // The Id is the first 12 hex digits of a new GUID's "N" form. The "New chat" title
            // marks the conversation as waiting for an automatic title.
            var conv = new ConversationMeta
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 12),
                Title = "New chat",
                GhFileKey = NormalizeKey(ghFilePath),
                GhFileName = Path.GetFileName(ghFilePath),
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow,
                MessageCount = 0
            };
            _index.Add(conv);
            SaveIndex();

            // Create empty conversation file
            var data = new ConversationData { Id = conv.Id, Messages = new List<HistoryMessage>() };
            SaveConversation(data);

            return conv;
        }

        /// <summary>
        /// The message file is written even when the id is not in the index. Metadata is updated
        /// only when a matching entry exists.
        /// </summary>
        public void SaveMessages(string conversationId, List<HistoryMessage> messages)
        {
            var data = new ConversationData { Id = conversationId, Messages = messages };
            SaveConversation(data);

            // Update index
            var meta = _index.FirstOrDefault(c => c.Id == conversationId);
            if (meta != null)
            {
                meta.UpdatedAt = DateTime.UtcNow;
                meta.MessageCount = messages.Count;
                // Auto-title from first user message
                if (meta.Title == "New chat" && messages.Count > 0)
                {
                    // The title is taken from the first user message only while the title is still
                    // "New chat", so it is set once.
                    var firstUser = messages.FirstOrDefault(m => m.Role == "user");
                    if (firstUser != null)
                    {
                        string title = firstUser.Content;
                        // For example, a 60-character message becomes its first 47 characters plus
                        // "...", which is 50 characters.
                        if (title.Length > 50) title = title.Substring(0, 47) + "...";
                        meta.Title = title;
                    }
                }
                SaveIndex();
            }
        }

        /// <summary>
        /// A missing file, unreadable text, invalid JSON or a null message list all give a new
        /// empty list instead of an exception.
        /// </summary>
        public List<HistoryMessage> LoadMessages(string conversationId)
        {
            string path = ConversationPath(conversationId);
            if (!File.Exists(path)) return new List<HistoryMessage>();
            try
            {
                var json = File.ReadAllText(path);
                var data = JsonConvert.DeserializeObject<ConversationData>(json);
                return data?.Messages ?? new List<HistoryMessage>();
            }
            catch { return new List<HistoryMessage>(); }
        }

        /// <summary>
        /// The index entry is removed and saved first. Errors from deleting the message file are
        /// ignored, so a leftover file only takes up space.
        /// </summary>
        public void DeleteConversation(string conversationId)
        {
            _index.RemoveAll(c => c.Id == conversationId);
            SaveIndex();
            string path = ConversationPath(conversationId);
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>
        /// Every unsaved document with no path shares the "untitled" key. A path such as
        /// C:\Work\A.gh becomes "c:/work/a.gh".
        /// </summary>
        private string NormalizeKey(string ghFilePath)
        {
            if (string.IsNullOrEmpty(ghFilePath)) return "untitled";
            return ghFilePath.Replace("\\", "/").ToLowerInvariant();
        }

        private string ConversationPath(string id) => Path.Combine(HistoryDir, id + ".json");

        /// <summary>
        /// Write errors are not caught here and reach the caller.
        /// </summary>
        private void SaveConversation(ConversationData conv)
        {
            string json = JsonConvert.SerializeObject(conv, Formatting.None);
            File.WriteAllText(ConversationPath(conv.Id), json);
        }

        /// <summary>
        /// A missing, unreadable or corrupt index, or one whose JSON is null, loads as an empty
        /// list. The next SaveIndex then replaces that file.
        /// </summary>
        private List<ConversationMeta> LoadIndex()
        {
            try
            {
                if (File.Exists(IndexPath))
                {
                    string json = File.ReadAllText(IndexPath);
                    return JsonConvert.DeserializeObject<List<ConversationMeta>>(json) ?? new List<ConversationMeta>();
                }
            }
            catch { }
            return new List<ConversationMeta>();
        }

        private void SaveIndex()
        {
            string json = JsonConvert.SerializeObject(_index, Formatting.None);
            File.WriteAllText(IndexPath, json);
        }
    }

    /// <summary>
    /// The JsonProperty names fix the camelCase keys stored on disk.
    /// </summary>
    internal class ConversationMeta
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("ghFileKey")] public string GhFileKey { get; set; }
        [JsonProperty("ghFileName")] public string GhFileName { get; set; }
        [JsonProperty("createdAt")] public DateTime CreatedAt { get; set; }
        [JsonProperty("updatedAt")] public DateTime UpdatedAt { get; set; }
        [JsonProperty("messageCount")] public int MessageCount { get; set; }
    }

    internal class ConversationData
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("messages")] public List<HistoryMessage> Messages { get; set; }
    }

    internal class HistoryMessage
    {
        [JsonProperty("role")] public string Role { get; set; }
        [JsonProperty("content")] public string Content { get; set; } // JSON-serialized string
    }
}
