using System;

namespace FeedLikeGrandma
{
    /// <summary>
    /// Parts of the runtime that a settings change asks to be rebuilt on the next Update.
    /// </summary>
    [Flags]
    internal enum RuntimeRefreshFlags
    {
        None = 0,
        TamingOrb = 1,
        FeedBarrel = 2,
        FeedRules = 4,
        All = TamingOrb | FeedBarrel | FeedRules
    }
}
