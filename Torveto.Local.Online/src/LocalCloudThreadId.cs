/*
 * Builds thread ids of the form "local_<project>_<chat>", where each part is a lowercase
 * 32-hex-digit id. TryParse accepts only that exact form, so every id it accepts is one Create
 * could have produced.
 */
namespace Torveto.Local.Online;

public static class LocalCloudThreadId
{
    public static string Create(Guid projectId, Guid chatId)
    {
        if (projectId == Guid.Empty || chatId == Guid.Empty)
            throw new ArgumentException("Identita projektu a chatu nesmie byť prázdna.");
        return $"local_{projectId:N}_{chatId:N}";
    }

    public static bool TryParse(string? value, out Guid projectId, out Guid chatId)
    {
        projectId = Guid.Empty;
        chatId = Guid.Empty;
        // 71 is 6 for the prefix plus 32 + 1 + 32, which puts the separator at index 38.
        if (value is null || value.Length != 71 || !value.StartsWith("local_", StringComparison.Ordinal) || value[38] != '_')
            return false;
        var projectText = value[6..38];
        var chatText = value[39..];
        // The round-trip comparisons reject uppercase hex and any other non-canonical text.
        if (!Guid.TryParseExact(projectText, "N", out var parsedProject) ||
            !Guid.TryParseExact(chatText, "N", out var parsedChat) ||
            parsedProject == Guid.Empty || parsedChat == Guid.Empty ||
            projectText != parsedProject.ToString("N") || chatText != parsedChat.ToString("N"))
        {
            return false;
        }
        projectId = parsedProject;
        chatId = parsedChat;
        return true;
    }
}
