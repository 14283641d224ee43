/*
 * Maps a chat-completion JSON reply down to its choices, each holding a message with text content;
 * other JSON fields are ignored.
 */
using System.Text.Json.Serialization;

namespace SubdomainPlatform.Models.User;

public class OpenAIResponse
{
    [JsonPropertyName("choices")]
    public List<Choice>? Choices { get; set; }
}

public class Choice
{
    [JsonPropertyName("message")]
    public Message? Message { get; set; }
}

public class Message
{
    [JsonPropertyName("content")]
    public string? Content { get; set; }
}
