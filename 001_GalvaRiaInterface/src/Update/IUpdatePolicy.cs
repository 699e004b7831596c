namespace GalvaRia.Interface.Update;

public interface IUpdatePolicy
{
    DistributionChannel Channel { get; }

    bool SupportsSelfUpdate { get; }

    bool IsAppStoreManaged { get; }

    string UnsupportedMessage { get; }

    string SettingsStatusText { get; }
}
