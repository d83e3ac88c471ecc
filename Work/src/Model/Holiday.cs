/*
 * Immutable record giving a holiday's date string and name, with an identifier.
 */
namespace Work.Model;

public sealed record Holiday
{
    public long Id { get; init; }
    public string Date { get; init; } = "";
    public string Name { get; init; } = "";
}
