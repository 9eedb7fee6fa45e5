/*
 * Bundles a generation number with galaxy stars and their jump links.
 */
using System.Collections.Generic;
using AlteTor.Universe;

namespace AlteTor.Game.Stage;

internal sealed record LinkSearch(
    int Generation,
    GalaxyStar[] Stars,
    List<AlteTor.Stage.JumpLinks.Link> Links);
