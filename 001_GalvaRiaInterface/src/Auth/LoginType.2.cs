namespace GalvaRia.Interface.Auth
{

    /// <summary>
    /// Login types: normal account login, guest, and third-party login.
    /// </summary>
    public enum LoginType
    {
        /// <summary>
        /// 正常登录
        /// </summary>
        Normal,

        /// <summary>
        /// 游客
        /// </summary>
        Guest,

        /// <summary>
        /// 第三方登录
        /// </summary>
        ThirdWay,
    }
}
