// Stand-in for the plugin host's shared library: the plugin interfaces that the host calls.
using System;
using pGina.Shared.Types;

namespace pGina.Shared.Interfaces
{
    /// <summary>
    /// What every plugin tells the host about itself, and the host's start and stop calls.
    /// </summary>
    public interface IPluginBase
    {
        string Name { get; }
        string Description { get; }
        Guid Uuid { get; }
        string Version { get; }
        void Starting();
        void Stopping();
    }

    /// <summary>
    /// Authentication stage: checks the user's credentials.
    /// </summary>
    public interface IPluginAuthentication : IPluginBase
    {
        BooleanResult AuthenticateUser(SessionProperties properties);
    }

    /// <summary>
    /// Authorization stage: decides whether an authenticated user may log on.
    /// </summary>
    public interface IPluginAuthorization : IPluginBase
    {
        BooleanResult AuthorizeUser(SessionProperties properties);
    }

    /// <summary>
    /// Gateway stage: adjusts the user (e.g. groups) after authentication.
    /// </summary>
    public interface IPluginAuthenticationGateway : IPluginBase
    {
        BooleanResult AuthenticatedUserGateway(SessionProperties properties);
    }
}
