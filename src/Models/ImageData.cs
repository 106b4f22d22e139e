/*
 * An image with an identifier, a name and string data, all empty by default.
 */
namespace Code.Models;

public class ImageData
{
    public string Id { get; set; } = string.Empty;
    public string Data { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
