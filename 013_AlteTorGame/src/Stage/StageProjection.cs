/*
 * Immutable value-equality record pairing a StageObject with its 2D position, pixel radius,
 * visibility flag and depth.
 */
using Godot;

namespace AlteTor.Game.Stage;

public readonly record struct StageProjection(
    StageObject Object,
    Vector2 Position,
    float RadiusPx,
    bool Visible,
    double Depth);
