/*
 * One line of the AI assistant chat: the user's question or the assistant's answer. The welcome
 * line that opens the chat (the assistant's introduction) is marked IsWelcome, so readers of the
 * last answer can skip it.
 */
namespace FortuneKit.Presentation.ViewModels;

public sealed record AssistantChatMessage(string Text, bool IsUser, bool IsWelcome = false);
