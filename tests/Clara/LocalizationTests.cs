/*
 * Checks that Clara's texts follow the selected locale: the German welcome and limit message, a
 * switch back to English, and English strings when a locale has no table. Each test selects a
 * locale through LocalizationSettings before or after building Clara. It then waits on the shown
 * chat lines with RunUntil or a few frames, because the string table stays loaded for the whole
 * run.
 */
using System.Linq;
using Melritec.Spaces.Clara;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;

namespace Spaces.Tests.Clara
{
    /// <summary>
    /// ClaraStrings keeps its table for the whole run, so each test waits for the texts it expects
    /// rather than counting on the table being loaded or not when it starts.
    /// </summary>
    public class LocalizationTests : ClaraScene
    {
        private const string Willkommen = "Hallo! Ich bin Clara, deine KI-Assistentin. Wie kann ich dir heute helfen?";

        /// <summary>
        /// A limit error of type "client_limit" with 90 seconds to wait, which the expected English
        /// message below reads as "2 minutes".
        /// </summary>
        private static readonly ClaraGatewayClient.GatewayLimitError OrgLimit =
            new ClaraGatewayClient.GatewayLimitError { type = "client_limit", retry_after_seconds = 90 };

        private static void Select(string code) => LocalizationSettings.SelectedLocale = Locale.CreateLocale(code);

        [Fact]
        public void AGermanSceneGreetsAndReportsLimitsInGermanAndKeepsAWrittenChat()
        {
            StartGateway(usageLimit: 0);
            Select("de");
            BuildClara();
            // Waits until the German welcome is the only shown line, however long the table takes
            // to load.
            RunUntil(() => Shown.SequenceEqual(new[] { $"Clara: {Willkommen}" }));

            Type("Hallo");
            FinishTurn();
            // With usageLimit 0 the first typed message gets the user limit message instead of an
            // answer, here in German.
            Assert.Equal("Clara: Du hast dein Nutzungslimit erreicht. Bitte versuche es in 1 Stunde erneut.", Shown.Last());

            // After switching to English, lines already written stay German and only the new limit
            // message is English.
            Select("en");
            Frames(2);
            Manager.ShowNpcLimitMessage("Guide", OrgLimit);
            Assert.Equal(new[]
            {
                $"Clara: {Willkommen}",
                "User: Hallo",
                "Clara: Du hast dein Nutzungslimit erreicht. Bitte versuche es in 1 Stunde erneut.",
                "Clara: [Guide] The organization's usage limit has been reached. Please try again in 2 minutes.",
            }, Shown);
        }

        [Fact]
        public void ALocaleSwitchSwapsTheLoneWelcome()
        {
            BuildClara("http://127.0.0.1:9");
            Frames(2);
            Assert.Equal(new[] { $"Clara: {Welcome}" }, Shown);

            Select("de");
            RunUntil(() => Shown.SequenceEqual(new[] { $"Clara: {Willkommen}" }));
            // The history holds the welcome alone, so the locale switch replaced the English
            // welcome rather than adding a second one.
            Assert.Equal(new[] { Willkommen }, Manager.GetConversationHistory().Select(m => m.Content));

            // Switching away and back before any frame runs still ends with a single German
            // welcome.
            Select("en");
            Select("de");
            Frames(3);
            Assert.Equal(new[] { $"Clara: {Willkommen}" }, Shown);
        }

        [Fact]
        public void ALocaleWithoutATableFallsBackToEnglishAndLogsTheFailureOnce()
        {
            Select("fr");
            BuildClara("http://127.0.0.1:9");
            Frames(3);
            Manager.ShowNpcLimitMessage("Guide", OrgLimit);
            Frames(3);

            Assert.Equal(new[]
            {
                $"Clara: {Welcome}",
                "Clara: [Guide] The organization's usage limit has been reached. Please try again in 2 minutes.",
            }, Shown);
            // The "fr" table fails to load, and the failure is logged exactly once even though
            // both the welcome and the limit message fell back to English.
            Assert.Single(Logs, l => l.Text == "[ClaraStrings] Failed to load table 'Clara UI'; using fallback strings.");
        }
    }
}
