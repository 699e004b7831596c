/*
 * Serializable record of an install queued for later, where the product, version, artifact,
 * checksum, operation and package fields are required when the object is created.
 */
namespace GalvaRia.Interface.Update
{
    using System.Text.Json.Serialization;
    using GalvaRia.Model.Models;

    public sealed class UpdatePendingInstall
    {
        public required string ProductCode { get; init; }
        public required string Version { get; init; }
        public required string ArtifactPath { get; init; }
        public required string Checksum { get; init; }
        public required string ChecksumAlgorithm { get; init; }
        public required string OperationId { get; init; }
        public required UpdatePackageInfo Package { get; init; }
        /// <summary>
        /// With System.Text.Json, a false value is left out when writing, and reading a payload
        /// without it yields false.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool IsPreparedApplication { get; init; }
        public bool InstallOnExit { get; init; }
    }
}
