namespace RoundsCardsOverview.Plugin;

/// <summary>
/// Follows the sort dropdown's options, because its index is cast to this type.
/// </summary>
internal enum CardCatalogSort
{
    Name,
    Rarity
}
