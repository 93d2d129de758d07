/*
 * Turns localization tokens into display text through the game's Localization instance, formats
 * that text with the invariant culture and shows it to a player as a centered message. Load hands
 * off to LocalizationManager.Localizer.Load.
 */
using System;
using System.Globalization;

namespace FeedLikeGrandma
{
    internal static class FeedLocalization
    {
        internal const string TamingOrbNameToken = "$flg_taming_orb";
        internal const string TamingOrbDescriptionToken = "$flg_taming_orb_description";
        internal const string FeedBarrelNameToken = "$flg_feed_barrel";
        internal const string FeedBarrelDescriptionToken = "$flg_feed_barrel_description";

        internal static void Load()
        {
            LocalizationManager.Localizer.Load();
        }

        internal static string Text(string token)
        {
            // Until the game's Localization instance exists, the raw token is returned unchanged.
            if (Localization.instance != null)
            {
                return Localization.instance.Localize(token);
            }

            return token;
        }

        internal static string Format(string token, params object[] args)
        {
            string text = Text(token);
            try
            {
                return string.Format(CultureInfo.InvariantCulture, text, args);
            }
            catch (FormatException)
            {
                return text;
            }
        }

        internal static void Message(Player player, string token, params object[] args)
        {
            player.Message(MessageHud.MessageType.Center, Format(token, args));
        }
    }
}
