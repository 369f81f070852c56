namespace Bitsbolts.Triggers {
    /// <summary>
    /// The region a ResizeTriggers gives to the triggers it overlaps.
    /// </summary>
    public enum ResizeTriggersMode {
        CoversThis,
        CoversAreaRect,
        CoversAreaPolygon,
        CoversLevel,
        CoversMap,
        CoversInfinite,
    }
}
