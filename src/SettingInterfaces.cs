using BepInEx.Configuration;

namespace BuriedTreasures;

/// <summary>A setting the cloud config can set, looked up as "Group.Field".</summary>
internal interface ICloudSetting
{
    /// <summary>True when it changed the bound config entry.</summary>
    bool ApplyCloudValue(string key);
}

/// <summary>A setting every player in a multiplayer game takes from the host.</summary>
internal interface IHostSetting
{
    /// <summary>"Section.Key", the setting's name on the wire.</summary>
    string Key { get; }

    ConfigEntryBase Entry { get; }

    /// <summary>This machine's own value, as config text.</summary>
    string SerializeLocal();

    /// <summary>Uses the host's value until cleared; false when it can't be read.</summary>
    bool ApplyHostValue(string serialized);

    void ClearHostValue();
}

/// <summary>Host to clients: the host's value of every host setting, paired by index.</summary>
internal struct HostSettingsBroadcast : FishNet.Broadcast.IBroadcast
{
    public string[] Keys;
    public string[] Values;
}
