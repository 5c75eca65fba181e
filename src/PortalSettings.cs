/// <summary>
/// One tenant's customer-portal target as the server stores it: the HTTPS root, a namespace that
/// keeps link references stable across reconfiguration, and the management key protected with
/// DPAPI (LocalMachine) as Base64.
/// </summary>
public sealed class PortalSettings { public string Url, Namespace, ProtectedKey; }
/// <summary>
/// Client input for the portal-* operations: Url and ApiKey for portal-configure, Note (and Hours
/// for a new link) for portal-create and portal-update.
/// </summary>
public sealed class PortalCommand { public string Url, ApiKey, Note; public int Hours; }
/// <summary>
/// Server answer to the portal-* operations; Link, Pin and ExpiresUtc come back only when a link is
/// created, ExpiresUtc as the portal's own text.
/// </summary>
public sealed class PortalResult { public bool Configured; public string Url, Link, Pin, ExpiresUtc; }
