/*
 * One starter-stock line on a branch card. The gateway sets Tonnes only when the item's unit is
 * tonnes.
 */
using AlteTor.Contracts.Api;

namespace AlteTor.Api.GameData;
public sealed record BranchStock(string Item, LocalizedName Name, double Quantity, bool Tonnes);
