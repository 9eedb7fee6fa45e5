/*
 * Planner load phases, with Refused kept apart from Failed, and three plan fields.
 */
using AlteTor.Contracts;
using AlteTor.Domain;

namespace AlteTor.App.Planner;

public enum PlannerLoad { Idle, Loading, Ready, Refused, Failed }

public enum PlanField { Item, Quantity, Form }
