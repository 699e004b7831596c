/*
 * Turns the resolved distribution channel and the current platform into update decisions and
 * user-facing status text. Self-update is allowed only for a macOS DeveloperId build outside the
 * app sandbox. App Store management applies on macOS when the channel is MacAppStore or the
 * sandbox variable is set. The sandbox variable is read again on every property access rather than
 * cached.
 */
using System;
using System.Runtime.InteropServices;
using GalvaRia.Interface.Update;

namespace GalvaRia.Business.Update
{
    public sealed class UpdateChannelPolicy : IUpdatePolicy
    {
        private const string AppSandboxContainerId = "APP_SANDBOX_CONTAINER_ID";
        private readonly IDistributionChannelService _channelService;
        private readonly bool _isMacOS;
        private readonly Func<string, string?> _environmentReader;

        public UpdateChannelPolicy(IDistributionChannelService channelService)
            : this(channelService, RuntimeInformation.IsOSPlatform(OSPlatform.OSX), Environment.GetEnvironmentVariable)
        {
        }

        internal UpdateChannelPolicy(
            IDistributionChannelService channelService,
            bool isMacOS,
            Func<string, string?> environmentReader)
        {
            _channelService = channelService ?? throw new ArgumentNullException(nameof(channelService));
            _isMacOS = isMacOS;
            _environmentReader = environmentReader;
        }

        public DistributionChannel Channel => _channelService.CurrentChannel;

        /// <summary>
        /// A DeveloperId channel with the sandbox variable present is refused here, and
        /// IsAppStoreManaged below counts it as App Store managed.
        /// </summary>
        public bool SupportsSelfUpdate => _isMacOS &&
                                          Channel == DistributionChannel.DeveloperId &&
                                          !IsRunningInAppSandbox();

        public bool IsAppStoreManaged => _isMacOS &&
                                         (Channel == DistributionChannel.MacAppStore || IsRunningInAppSandbox());

        /// <summary>
        /// The text depends only on IsAppStoreManaged; runs that are not on macOS always get the
        /// generic unsupported message.
        /// </summary>
        public string UnsupportedMessage
        {
            get
            {
                if (!IsAppStoreManaged)
                {
                    return "当前环境不支持客户端自更新（仅站外 macOS 包生效）";
                }

                return "当前版本由 App Store 管理更新";
            }
        }

        public string SettingsStatusText
        {
            get
            {
                if (!IsAppStoreManaged)
                {
                    return UnsupportedMessage;
                }

                return "更新由 App Store 管理";
            }
        }

        private bool IsRunningInAppSandbox()
            => !string.IsNullOrWhiteSpace(_environmentReader(AppSandboxContainerId));
    }
}
