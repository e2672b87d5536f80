/*
 * Checks how NoiseSuppressionLocalization.IsJapanese picks the language. A forced Japanese or
 * English mode wins whatever SemiFunc.LocaleCode says, while Auto follows that locale and, when it
 * is null, the OS UI culture. The static locale, mode and culture are restored in finally, so
 * later tests see Auto, no game locale and the original culture.
 */
using System.Globalization;
using Xunit;

namespace Lorrato.RepoNoiseSuppression.Tests
{
    public class LocalizationTests
    {
        [Fact]
        public void ForcedModes_WinOverTheGame_AndAutoFollowsTheGameThenTheOs()
        {
            CultureInfo osCulture = CultureInfo.CurrentUICulture;
            try
            {
                SemiFunc.LocaleCode = "en";
                NoiseSuppressionLocalization.LanguageMode = UiLanguageMode.Japanese;
                Assert.True(NoiseSuppressionLocalization.IsJapanese());

                SemiFunc.LocaleCode = "ja-JP";
                NoiseSuppressionLocalization.LanguageMode = UiLanguageMode.English;
                Assert.False(NoiseSuppressionLocalization.IsJapanese());

                NoiseSuppressionLocalization.LanguageMode = UiLanguageMode.Auto;
                Assert.True(NoiseSuppressionLocalization.IsJapanese());
                SemiFunc.LocaleCode = "en";
                Assert.False(NoiseSuppressionLocalization.IsJapanese());

                SemiFunc.LocaleCode = null;
                // With no game locale, CurrentUICulture decides: ja-JP gives Japanese and en-US
                // does not.
                CultureInfo.CurrentUICulture = new CultureInfo("ja-JP");
                Assert.True(NoiseSuppressionLocalization.IsJapanese());
                CultureInfo.CurrentUICulture = new CultureInfo("en-US");
                Assert.False(NoiseSuppressionLocalization.IsJapanese());
            }
            finally
            {
                SemiFunc.LocaleCode = null;
                NoiseSuppressionLocalization.LanguageMode = UiLanguageMode.Auto;
                CultureInfo.CurrentUICulture = osCulture;
            }
        }
    }
}
