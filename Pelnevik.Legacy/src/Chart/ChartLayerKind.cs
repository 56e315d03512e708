namespace Pelnevik.Legacy.Chart;

/// <summary>Which outline a chart layer is drawn with.</summary>
public enum ChartLayerKind : byte { Land, Lake, Coast, River, Border, State, Lakes = Lake, Coastline = Coast, Rivers = River, Countries = Border, States = State, Boundary = State }
