using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using PriroTec.Conductor.Status;

namespace PriroTec.Conductor.Status;

/// <summary>The scope × area matrix for one project. A project whose checkout is unmeasured carries an
/// <c>Unmeasured</c> reason instead of being dropped.</summary>
public sealed record ScopeRecordMatrix(string Project, string? CheckoutPath, string? Unmeasured)
{
    /// <summary>The three columns, exactly. Tests walk this list.</summary>
    public static readonly IReadOnlyList<string> Scopes = ["backend", "frontend", "infrastructure"];

    /// <summary>True when the lanes of this project could not be measured.</summary>
    public bool LanesUnmeasured { get; init; }

    /// <summary>Why the lanes could not be measured, for display.</summary>
    public string? LanesUnmeasuredReason { get; init; }

    /// <summary>A stable code for <see cref="LanesUnmeasuredReason"/>.</summary>
    public string? LanesUnmeasuredCode { get; init; }

    /// <summary>Parameters that go with <see cref="LanesUnmeasuredCode"/>.</summary>
    public IReadOnlyDictionary<string, object>? LanesUnmeasuredParams { get; init; }

    /// <summary>The project's area map.</summary>
    public ScopeAreaMapView? AreaMap { get; init; }
}

/// <summary>The area map of a project: its apps, areas, routes and shared parts.</summary>
public sealed record ScopeAreaMapView(
    IReadOnlyList<ScopeAreaApp> Apps,
    IReadOnlyList<ScopeAreaCard> Areas,
    IReadOnlyList<ScopeAreaRoute> Routes,
    IReadOnlyList<ScopeAreaCommon> Commons,
    string? Unmeasured,
    string? RegistryUnmeasured)
{
    /// <summary>Which app uses which area; empty unless set.</summary>
    public IReadOnlyList<ScopeAreaUse> Uses { get; init; } = Array.Empty<ScopeAreaUse>();

    /// <summary>A stable code for <see cref="Unmeasured"/>.</summary>
    public string? UnmeasuredCode { get; init; }

    /// <summary>Parameters that go with <see cref="UnmeasuredCode"/>.</summary>
    public IReadOnlyDictionary<string, object>? UnmeasuredParams { get; init; }
}

/// <summary>An app's use of an area, and the scopes it is the default for.</summary>
public sealed record ScopeAreaUse(string App, string Area, IReadOnlyList<string> DefaultFor, string Origin);

/// <summary>An app with its scopes and modules; <c>InRegistry</c> is null when unknown.</summary>
public sealed record ScopeAreaApp(string App, IReadOnlyList<string> Scopes, IReadOnlyList<string> Modules, bool? InRegistry);
