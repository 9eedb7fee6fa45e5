using System;
using System.Threading.Tasks;
using AlteTor.Api.GameData;
using AlteTor.Core;
using AlteTor.Core.Logging;
using AlteTor.Core.Reactive;

namespace AlteTor.App.GameData;

/// <summary>Everything a <c>GameDataStore</c> instance needs, gathered into one value.</summary>
public sealed record GameDataStoreOptions(
    IGameDataGateway Gateway,
    IGameDataCache Cache,
    Reactor Reactor,
    IMainThread Main,
    Func<Action, Task> OffMain,
    ClientLog Log);
