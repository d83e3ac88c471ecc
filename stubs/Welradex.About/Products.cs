// Stands in for the vendor's About library (Welradex.About): the products its windows name.
namespace Welradex.About;

/// <summary>A product as the About and activation windows name it.</summary>
public sealed record ProductInfo(string Id, string Name, string Description);

public static class Products
{
    /// <summary>The product with this id; an unknown id throws.</summary>
    public static ProductInfo Get(string id) => id switch
    {
        "work" => new("work", "Work", "Time sheets, contracts and invoices for work paid by the hour or by the item."),
        _ => throw new ArgumentException("No product is called \"" + id + "\".", nameof(id)),
    };
}
