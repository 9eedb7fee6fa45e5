/*
 * Client-side showcase card for one branch. The gateway builds one from each branch entry it
 * receives, turning every localized text into a LocalizedName.
 */
using System.Collections.Generic;
using AlteTor.Contracts.Api;

namespace AlteTor.Api.GameData;
public sealed record BranchCard(string Id, LocalizedName Name, LocalizedName Stage, IReadOnlyList<BranchBuilding> Buildings, BranchShip Ship, IReadOnlyList<BranchStock> StarterStock, LocalizedName Food, LocalizedName Sentence);
