/*
 * Holds plain data with no behaviour: AppConfig carries settable application settings whose
 * initializers give the values a fresh instance starts with, and ChatComment is a read-only record
 * of one received chat message, fixed at construction.
 */
using System;
using System.Collections.Generic;

namespace PikiTTS.Models
{
    public sealed class AppConfig
    {
        public string LanguageCode { get; set; } = "ja";
        public string LastStreamId { get; set; } = string.Empty;
        public bool RememberLogin { get; set; }
        public string SavedEmail { get; set; } = string.Empty;
        public string SavedPassword { get; set; } = string.Empty;
        /// <summary>
        /// Maps a key to an on/off flag; a new config starts with no entries.
        /// </summary>
        public Dictionary<string, bool> PluginEnabled { get; set; } = new Dictionary<string, bool>();
        public int WindowWidth { get; set; } = 900;
        public int WindowHeight { get; set; } = 560;
    }

    public sealed class ChatComment
    {
        /// <summary>
        /// avatarUrl becomes an empty string when the caller leaves it out.
        /// </summary>
        public ChatComment(DateTimeOffset receivedAt, string user, string text, string rawMessage, string avatarUrl = "")
        {
            ReceivedAt = receivedAt;
            User = user;
            Text = text;
            RawMessage = rawMessage;
            AvatarUrl = avatarUrl;
        }

        public DateTimeOffset ReceivedAt { get; }
        public string User { get; }
        public string Text { get; }
        public string RawMessage { get; }
        public string AvatarUrl { get; }
    }
}
