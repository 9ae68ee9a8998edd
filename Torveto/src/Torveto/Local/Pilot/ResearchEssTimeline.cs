/*
 * Turns each inventory file with an entry in EssFilingDates into one timeline event tagged filing,
 * dated from the register or the file name, lazily and in project.Files order.
 */
using System.Text.Json;

namespace Torveto.Local.Pilot;

/// <summary>
/// FilenameDate can hold the file-name date alongside a register Date, so the two can be compared.
/// </summary>
internal sealed record EssFilingDate(
    DateOnly Date,
    bool FromRegister,
    DateOnly? FilenameDate);

/// <summary>
/// Projekcia dátumov zaradenia do spisu ako udalostí časovej osi.
/// Dátum pochádza z evidencie ESS alebo z názvu súboru.
/// </summary>
internal static class ResearchEssTimeline
{
    internal static IEnumerable<ResearchTimelineEvent> FromInventory(TxtProject project)
    {
        foreach (var file in project.Files)
        {
            // Files without a recorded filing date produce no event.
            if (!project.EssFilingDates.TryGetValue(file.Id, out var essDate))
            {
                continue;
            }

            var source = essDate.FromRegister ? "register" : "filename";
            var sourceSentence = essDate.FromRegister
                ? "Zaradenie listiny do spisu podľa evidencie ESS."
                : "Zaradenie listiny do spisu podľa názvu súboru ESS.";

            // Názov súboru čítaný vedľa registra môže uvádzať odlišný dátum;
            // ten sa iba doplní do vety udalosti.
            if (essDate.FromRegister
                && essDate.FilenameDate is { } filenameDate
                && filenameDate != essDate.Date)
            {
                // The d. M. yyyy format writes day and month without leading zeros; the event
                // still keeps the register date.
                sourceSentence += $" Názov súboru uvádza odlišný dátum {filenameDate:d. M. yyyy}.";
            }

            // The hash falls back to OriginalSha256, then to an empty string.
            yield return new ResearchTimelineEvent(
                essDate.Date,
                new[] { "filing" },
                sourceSentence,
                file.Id,
                file.RelativePath,
                file.Sha256 ?? file.OriginalSha256 ?? "",
                "", 0, 0, "")
            {
                Origin = "ess",
                EssSource = source
            };
        }
    }
}
