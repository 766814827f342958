/*
 * Immutable record for one star-plate grid cell, compared by value across all its fields.
 */
using KyuseiPro.Core.Domain;

namespace KyuseiPro.Presentation.Models;

/// <summary>
/// DirectionKey is optional and falls back to Direction.Center when omitted.
/// </summary>
public sealed record PlateCell(int Row, int Col, string Direction, int StarNo, string StarLabel,
    bool IsCenter, bool IsGoousatsu, bool IsAnkensatsu, bool IsHa, string HaLabel, bool IsKippou, bool IsMaxKippou, string SatsuText, Direction DirectionKey = Direction.Center);
