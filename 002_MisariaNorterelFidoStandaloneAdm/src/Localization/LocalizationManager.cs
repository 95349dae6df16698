/*
 * Holds the one display-language state of the admin tool. Initialize picks Japanese or English
 * from the OS UI language. SetCulture points the AdminStrings resources, the current thread and
 * threads created later at that culture, then raises PropertyChanged so bound views re-read their
 * text. Until either method runs, CurrentCulture reports English, and AdminStrings.Culture has not
 * been touched.
 */
using Misaria.Norterel.FidoStandalone.Administrate.Properties;
using System.ComponentModel;
using System.Globalization;
using System.Threading;

namespace Misaria.Norterel.FidoStandalone.Administrate.Localization
{
    /// <summary>
    /// 表示言語（"en" / "ja"）を管理し、切替を CurrentCulture の変更として通知する。
    /// </summary>
    public class LocalizationManager : INotifyPropertyChanged
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        public event PropertyChangedEventHandler PropertyChanged;

        private CultureInfo _currentCulture = CultureInfo.GetCultureInfo("en");

        private LocalizationManager()
        {
        }

        /// <summary>現在の表示カルチャ。</summary>
        public CultureInfo CurrentCulture
        {
            get { return _currentCulture; }
            private set
            {
                _currentCulture = value;
                // Raised on every assignment, even when the same culture is set again, so a
                // repeated SetCulture still refreshes bindings.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentCulture)));
            }
        }

        /// <summary>日本語表示かどうか。</summary>
        public bool IsJapanese => CurrentCulture.TwoLetterISOLanguageName == "ja";

        /// <summary>
        /// 起動時の表示言語を OS の UI 言語から決める（日本語以外は英語）。
        /// </summary>
        public void Initialize()
        {
            SetCulture(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ja" ? "ja" : "en");
        }

        /// <summary>
        /// 表示言語を切り替える。以後の AdminStrings はこの言語で返る。
        /// </summary>
        public void SetCulture(string cultureName)
        {
            var culture = CultureInfo.GetCultureInfo(cultureName);
            AdminStrings.Culture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            // Assigned last, so PropertyChanged handlers that read AdminStrings already get text
            // in the new language.
            CurrentCulture = culture;
        }
    }
}
