namespace AlteTor.Api.GameData;

/// <summary>A building a branch starts with, and how many.</summary>
public sealed record BranchBuilding(string Id, LocalizedName Name, int Count);

/// <summary>The ship a branch starts with.</summary>
public sealed record BranchShip(string Id, LocalizedName Name);
