/*
 * Works out when a run finished from JSON record files. Of adds a file's durationSeconds to its
 * startedUtc. Latest takes the greatest such time across many files, skipping any file that is
 * missing or malformed or has no usable start.
 */
using System.Text.Json;

namespace PriroTec.ProbeSuite.Orchestration;

public static class RunEvidenceTime
{
    public static DateTimeOffset? Of(string recordFile)
    {
        // A missing file gives null instead of throwing, so Latest simply skips it.
        if (!File.Exists(recordFile))
        {
            return null;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(recordFile));
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("startedUtc", out JsonElement startedElement)
                || startedElement.ValueKind != JsonValueKind.String
                || !startedElement.TryGetDateTimeOffset(out DateTimeOffset startedUtc))
            {
                return null;
            }

            // A missing or non-numeric duration counts as zero, leaving the start time; start
            // 10:00:00Z with 90 gives 10:01:30Z.
            double durationSeconds = root.TryGetProperty("durationSeconds", out JsonElement duration)
                && duration.ValueKind == JsonValueKind.Number
                    ? duration.GetDouble()
                    : 0;

            // Normalising to UTC makes results comparable: 12:00+02:00 becomes 10:00Z.
            return startedUtc.ToUniversalTime().AddSeconds(durationSeconds);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static DateTimeOffset? Latest(IEnumerable<string> recordFiles)
    {
        List<DateTimeOffset> values = recordFiles
            .Select(Of)
            .Where(at => at.HasValue)
            .Select(at => at!.Value)
            .ToList();
        // No usable file gives null, avoiding Max on an empty list.
        return values.Count == 0 ? null : values.Max();
    }
}
