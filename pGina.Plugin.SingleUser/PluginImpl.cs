using System;

namespace pGina.Plugin.TFAAuth
{
    /// <summary>
    /// The TFAAuth plugin, of which only its identity is part of this project; its settings key
    /// (Host, CustomerKey, APIKey) is HKLM\SOFTWARE\pGina3\Plugins\{PluginUuid}.
    /// </summary>
    public class PluginImpl
    {
        public static readonly Guid PluginUuid = new Guid("ffd3547a-c950-4ef4-bb0e-b6523965c021");
    }
}
