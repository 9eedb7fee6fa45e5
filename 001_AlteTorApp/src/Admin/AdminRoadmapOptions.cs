/*
 * Groups four dependencies into one positional record that compares by value.
 */
using AlteTor.Api.Admin;
using AlteTor.Core;
using AlteTor.Core.Reactive;


namespace AlteTor.App.Admin;


public sealed record AdminRoadmapOptions(IAdminRoadmapGateway Gateway, AdminMode Admin, Reactor Reactor, IMainThread Main);
