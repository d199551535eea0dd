/*
 * Holds a site profile reply: a success flag, an expired-session flag, an optional message and an
 * optional user profile.
 */
using System.Text.Json.Serialization;

namespace Gml.Launcher.Models;

public sealed class SiteProfileResponse
{
    public bool Ok { get; set; }
    public bool AuthenticationExpired { get; set; }
    public string? Message { get; set; }
    public SiteProfile? User { get; set; }
}
