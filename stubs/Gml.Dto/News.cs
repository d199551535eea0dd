// Replacement for the maker's Gml.Dto news types (not served): a news item as the backend sends it.
using GmlCore.Interfaces.Enums;

namespace Gml.Dto.News;

public class NewsReadDto
{
    public string? Title { get; set; }
    public string? Content { get; set; }
    public DateTimeOffset? Date { get; set; }
    public NewsListenerType Type { get; set; }
}
