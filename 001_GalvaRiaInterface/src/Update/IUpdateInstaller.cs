namespace GalvaRia.Interface.Update;

public interface IUpdateInstaller
{
    /// <summary>
    /// ResultInfo is fully qualified because this file has no using for GalvaRia.Model.
    /// </summary>
    Task<GalvaRia.Model.ResultInfo> LaunchAsync(UpdateInstallRequest request);

    /// <summary>
    /// Describes a downloaded artifact as a pending install; the checksum is the package's MD5.
    /// </summary>
    GalvaRia.Interface.Update.UpdatePendingInstall PreparePendingInstall(
        GalvaRia.Model.Models.UpdatePackageInfo? package,
        string artifactPath,
        string? operationId)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentException.ThrowIfNullOrWhiteSpace(artifactPath);
        if (!File.Exists(artifactPath))
        {
            throw new FileNotFoundException("升级包不存在", artifactPath);
        }

        return new UpdatePendingInstall
        {
            ProductCode = package.app_code ?? string.Empty,
            Version = package.package_version ?? string.Empty,
            ArtifactPath = artifactPath,
            Checksum = package.file_info?.checksum ?? string.Empty,
            ChecksumAlgorithm = "md5",
            OperationId = operationId ?? Guid.NewGuid().ToString("N"),
            Package = package
        };
    }

    /// <summary>
    /// Checks the artifact against its MD5 checksum (when one is given) and then launches it.
    /// </summary>
    async Task<GalvaRia.Model.ResultInfo> VerifyAndLaunchAsync(UpdatePendingInstall install, bool relaunch)
    {
        ArgumentNullException.ThrowIfNull(install);
        if (!File.Exists(install.ArtifactPath))
        {
            return new GalvaRia.Model.ResultInfo(-1, "升级包不存在");
        }

        if (!string.IsNullOrWhiteSpace(install.Checksum))
        {
            await using var stream = File.OpenRead(install.ArtifactPath);
            var hash = Convert.ToHexString(await System.Security.Cryptography.MD5.HashDataAsync(stream).ConfigureAwait(false));
            if (!string.Equals(hash, install.Checksum.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return new GalvaRia.Model.ResultInfo(-2, "升级包校验失败");
            }
        }

        return await LaunchAsync(new UpdateInstallRequest
        {
            Version = install.Version,
            ArtifactPath = install.ArtifactPath,
            Checksum = install.Checksum,
            IsPreparedApplication = install.IsPreparedApplication,
            RelaunchAfterInstall = relaunch,
            OperationId = install.OperationId
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// The result a finished install left for this launch; null when the installer keeps none.
    /// </summary>
    Task<UpdateInstallResult?> ConsumePendingInstallResultAsync() => Task.FromResult<UpdateInstallResult?>(null);
}
