using System.Text.Json;
using AlteTor.Api.Admin;

namespace AlteTor.App.Admin;

/// <summary>
/// The roadmap as the file the site publishes it from (<c>roadmap.json</c>): indented JSON, statuses
/// and design states as lower-case words, each text in both languages.
/// </summary>
public static class RoadmapFile
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>The word a status is written as: done, in-progress, next or planned.</summary>
    public static string StatusWord(RoadmapStatus status) => status switch
    {
        RoadmapStatus.Done => "done",
        RoadmapStatus.InProgress => "in-progress",
        RoadmapStatus.Next => "next",
        _ => "planned",
    };

    /// <summary>The whole document as the file's text.</summary>
    public static string Write(RoadmapDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return JsonSerializer.Serialize(new
        {
            document.SchemaVersion,
            Phases = document.Phases.Select(phase => new
            {
                phase.Id,
                phase.Code,
                Status = StatusWord(phase.Status),
                Title = Text(phase.Title),
                Summary = Text(phase.Summary),
                Items = phase.Items.Select(item => new
                {
                    item.Id,
                    Status = StatusWord(item.Status),
                    Design = item.Design == RoadmapDesign.Open ? "open" : "decided",
                    item.Area,
                    Title = Text(item.Title),
                    Description = Text(item.Description),
                    item.Refs,
                }),
            }),
        }, Options);
    }

    private static object Text(Bilingual text) => new { text.En, PtBR = text.PtBr };
}
