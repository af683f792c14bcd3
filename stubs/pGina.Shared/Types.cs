// Stand-in for the plugin host's shared library: the session types handed to plugins.
using System;
using System.Collections.Generic;

namespace pGina.Shared.Types
{
    /// <summary>
    /// Outcome of a plugin stage.
    /// </summary>
    public class BooleanResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Per-session bag holding at most one object per type.
    /// </summary>
    public class SessionProperties
    {
        private readonly Dictionary<Type, object> m_tracked = new Dictionary<Type, object>();

        /// <summary>
        /// Adds or replaces the object kept for <typeparamref name="T"/>; null is kept as well.
        /// </summary>
        public void AddTrackedSingle<T>(T value)
        {
            m_tracked[typeof(T)] = value;
        }

        /// <summary>
        /// Returns the object kept for <typeparamref name="T"/>; throws KeyNotFoundException when none was added.
        /// </summary>
        public T GetTrackedSingle<T>()
        {
            return (T)m_tracked[typeof(T)];
        }
    }

    /// <summary>
    /// The user logging on.
    /// </summary>
    public class UserInformation
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public List<GroupInformation> Groups { get; } = new List<GroupInformation>();

        public void AddGroup(GroupInformation group)
        {
            Groups.Add(group);
        }
    }

    /// <summary>
    /// A local group the user is to be made a member of.
    /// </summary>
    public class GroupInformation
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Results the host records for each plugin, by the plugin's Guid.
    /// </summary>
    public class PluginActivityInformation
    {
        private readonly Dictionary<Guid, BooleanResult> m_authentication = new Dictionary<Guid, BooleanResult>();

        public void AddAuthenticateResult(Guid pluginId, BooleanResult result)
        {
            m_authentication[pluginId] = result;
        }

        /// <summary>
        /// Throws KeyNotFoundException when the plugin has no recorded authentication result.
        /// </summary>
        public BooleanResult GetAuthenticationResult(Guid pluginId)
        {
            return m_authentication[pluginId];
        }
    }
}
