namespace Presents.Rules;

/// <summary>
/// The six boxes. The order is fixed: item ids (41701 + kind), the catalog and the colourways are
/// indexed by it, so new kinds go at the end.
/// </summary>
public enum PresentKind { Parcel, StockingFiller, LongBox, CrewCrate, KrampusBox, GoldHatbox }
