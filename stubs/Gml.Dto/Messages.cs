// Replacement for the maker's Gml.Dto reply envelope (not served).
namespace Gml.Dto.Messages;

public class ResponseMessage<T>
{
    public string? Message { get; set; }
    public T? Data { get; set; }
}
