namespace Shared.Common.Consts
{
    /// <summary>
    /// Names shared by the processes that talk through registered window messages.
    /// </summary>
    public static class MessageConsts
    {
        /// <summary>
        /// The registered window message the desktop app and the Office add-in broadcast and
        /// listen for.
        /// </summary>
        public const string GlobalMessageName = "GingerGlobalMessage";
    }
}
